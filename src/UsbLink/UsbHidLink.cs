/*
 * Wraps a Windows HID device opened by device path and exposes the report it returned during
 * setup. Init allocates a native critical section, resolves the address to a native
 * interface-detail buffer, and test-opens that path for read/write. On success, it stores the
 * query and reply bytes and marks the device attached. Final takes the lock without blocking,
 * clears the stored state, and frees both native blocks, so Init must run again before the next
 * Final can succeed. ByteArray is a growable byte list with bounds-checked access, and
 * NativeMethods declares the kernel32, SetupAPI, hid and C runtime entry points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UsbLink
{
  public class DeviceReport
  {
    public string deviceAddress;

    /// <summary>
    /// Stays null until Init gets a reply from the device.
    /// </summary>
    public ByteArray reportData;

    public DeviceReport()
    {
      this.deviceAddress = null;
      this.reportData = null;
    }
  }

  public class ByteArray
  {
    /// <summary>
    /// Both constructors assign a list, so the null checks below only fire if this field is cleared
    /// some other way.
    /// </summary>
    private List<byte> data;

    /// <summary>
    /// Copies the bytes into a new list, so later changes to the caller's array do not show here; a
    /// null array makes AddRange throw ArgumentNullException.
    /// </summary>
    public ByteArray(byte[] data)
    {
      this.data = new List<byte>();
      this.data.AddRange(data);
    }

    public ByteArray() => this.data = new List<byte>();

    public int GetLength()
    {
      if (this.data != null)
      {
        return this.data.Count;
      }
      throw new NullReferenceException();
    }

    public byte[] GetArray()
    {
      if (this.data != null)
      {
        // ToArray builds a new array, so writing to the result leaves this list unchanged.
        return this.data.ToArray();
      }
      throw new NullReferenceException();
    }

    public byte this[int index]
    {
      get
      {
        if (this.data != null)
        {
          // Range is 0 to Count-1, and a miss throws IndexOutOfRangeException rather than the
          // list's own ArgumentOutOfRangeException; for example, with 3 bytes, index 3 throws.
          if (0 <= index && index < this.data.Count)
          {
            return this.data[index];
          }
          throw new IndexOutOfRangeException();
        }
        throw new NullReferenceException();
      }
      set
      {
        if (this.data != null)
        {
          if (0 <= index && index < this.data.Count)
          {
            this.data[index] = value;
          }
          else
          {
            throw new IndexOutOfRangeException();
          }
        }
        else
        {
          throw new NullReferenceException();
        }
      }
    }

    public void Add(byte value)
    {
      if (this.data != null)
      {
        this.data.Add(value);
      }
      else
      {
        throw new NullReferenceException();
      }
    }

    public void Insert(int index, byte value)
    {
      if (this.data != null)
      {
        // Unlike the indexer, there is no own range check: index equal to Count appends, and
        // anything beyond lets List.Insert throw ArgumentOutOfRangeException.
        this.data.Insert(index, value);
      }
      else
      {
        throw new NullReferenceException();
      }
    }

    public void Remove(int index)
    {
      if (this.data != null)
      {
        if (0 <= index && index < this.data.Count)
        {
          this.data.RemoveAt(index);
        }
        else
        {
          throw new IndexOutOfRangeException();
        }
      }
      else
      {
        throw new NullReferenceException();
      }
    }

    public void Clear()
    {
      if (this.data != null)
      {
        this.data.Clear();
      }
      else
      {
        throw new NullReferenceException();
      }
    }
  }

  public partial class UsbHidLink : Component
  {
    private string deviceAddress;
    private bool isDeviceAttached;
    private ByteArray deviceQueryData;
    private ByteArray deviceReportData;
    private Thread ReadRequestThread;
    private Thread WriteRequestThread;
    /// <summary>
    /// Native buffer whose DevicePath runs past the struct; it is released with free, so it must
    /// come from the same C runtime heap as malloc.
    /// </summary>
    private unsafe _SP_DEVICE_INTERFACE_DETAIL_DATA_W* detailedInterfaceDataStructure;
    /// <summary>
    /// Kept on the native heap so its address never moves under the garbage collector while
    /// kernel32 holds it.
    /// </summary>
    private unsafe _RTL_CRITICAL_SECTION* lockObject;
    private IContainer components;

    /// <summary>
    /// Hands out the stored object itself, so callers see and can change the same bytes; it is null
    /// before a successful Init and after Final.
    /// </summary>
    public ByteArray QueryReport => this.deviceReportData;

    public bool IsDeviceAttached
    {
      get => this.isDeviceAttached;
    }

    public unsafe UsbHidLink()
    {
      // If InitializeComponent throws, the flag stays false and the finally block disposes the
      // base component before the exception leaves.
      bool constructed = false;
      try
      {
        this.InitializeComponent();
        this.lockObject = null;
        this.detailedInterfaceDataStructure = null;
        this.isDeviceAttached = false;
        this.ReadRequestThread = null;
        this.WriteRequestThread = null;
        this.deviceQueryData = null;
        this.deviceReportData = null;
        constructed = true;
      }
      finally
      {
        if (!constructed)
          base.Dispose(true);
      }
    }

    public unsafe bool Init(string deviceAddress, ByteArray queryData)
    {
      this.deviceAddress = deviceAddress;
      this.detailedInterfaceDataStructure = null;
      this.ReadRequestThread = null;
      this.WriteRequestThread = null;
      // Allocated and initialized on every call, before the device lookup, so Final can take the
      // lock even when no device was found.
      this.lockObject = (_RTL_CRITICAL_SECTION*) NativeMethods.malloc((UIntPtr) (uint) sizeof(_RTL_CRITICAL_SECTION));
      NativeMethods.InitializeCriticalSection(this.lockObject);
      this.isDeviceAttached = false;
      this.detailedInterfaceDataStructure = this.CheckIfPresentAndGetUSBDevicePath(deviceAddress);
      if (this.detailedInterfaceDataStructure != null)
      {
        // The handle only tests that the path can be opened for shared read/write access; it is
        // closed at once, and CreateFileW reports failure as -1 (INVALID_HANDLE_VALUE).
        void* handle = NativeMethods.CreateFileW(&this.detailedInterfaceDataStructure->DevicePath, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, null, NativeMethods.OPEN_EXISTING, 0u, null);
        if ((IntPtr) handle != new IntPtr(-1))
        {
          NativeMethods.CloseHandle(handle);
          ByteArray report = new ByteArray();
          // The query and reply are kept only when this exchange succeeds; otherwise both fields
          // stay null and Init returns false.
          if (this.GetDeviceReport(this.detailedInterfaceDataStructure, queryData, ref report))
          {
            this.deviceQueryData = queryData;
            this.deviceReportData = report;
            this.DeviceAttached();
            this.isDeviceAttached = true;
          }
        }
      }
      return this.isDeviceAttached;
    }

    public unsafe bool Final()
    {
      // Returns false without waiting if Init never ran or another thread owns the lock, since
      // TryEnterCriticalSection returns zero then.
      if (this.lockObject == null || NativeMethods.TryEnterCriticalSection(this.lockObject) == 0)
        return false;
      try
      {
        try
        {
          this.isDeviceAttached = false;
          if (this.detailedInterfaceDataStructure != null)
          {
            NativeMethods.free(this.detailedInterfaceDataStructure);
            this.detailedInterfaceDataStructure = null;
          }
          this.deviceQueryData = null;
          this.deviceReportData = null;
          return true;
        }
        catch (Exception)
        {
        }
        // Reached only when the cleanup above throws.
        return false;
      }
      finally
      {
        // Runs after either return, so the lock is left, deleted and freed each time Final gets
        // this far; a second Final without Init returns false.
        NativeMethods.LeaveCriticalSection(this.lockObject);
        NativeMethods.DeleteCriticalSection(this.lockObject);
        NativeMethods.free(this.lockObject);
        this.lockObject = null;
      }
    }

    private unsafe void DeviceRemoved()
    {
      // Frees only the path buffer and leaves isDeviceAttached and the stored bytes as they are.
      if (this.detailedInterfaceDataStructure == null)
        return;
      NativeMethods.free(this.detailedInterfaceDataStructure);
      this.detailedInterfaceDataStructure = null;
    }

    private void DeviceAttached()
    {
    }

    private void DisposeComponents()
    {
      if (this.components != null)
        this.components.Dispose();
    }

    private void InitializeComponent()
    {
    }

    /// <summary>
    /// Standard Component pattern: only an explicit Dispose releases the container, and the base
    /// class is always told which path ran.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          this.DisposeComponents();
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
        base.Dispose(false);
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
  {
    public uint cbSize;
    /// <summary>
    /// First character of a null-terminated UTF-16 path stored inline past the struct, so its
    /// address is what CreateFileW receives.
    /// </summary>
    public char DevicePath;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct _RTL_CRITICAL_SECTION
  {
    /// <summary>
    /// Mirrors the Windows CRITICAL_SECTION layout field by field, because kernel32 reads and
    /// writes this memory directly.
    /// </summary>
    public IntPtr DebugInfo;
    public int LockCount;
    public int RecursionCount;
    public IntPtr OwningThread;
    public IntPtr LockSemaphore;
    public UIntPtr SpinCount;
  }

  /// <summary>
  /// One entry of a SetupAPI device interface list; cbSize must hold the struct's size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct _SP_DEVICE_INTERFACE_DATA
  {
    public uint cbSize;
    public Guid InterfaceClassGuid;
    public uint Flags;
    /// <summary>
    /// Pointer-sized, so the struct's size, and hence the required cbSize, differs between 32-bit
    /// and 64-bit processes.
    /// </summary>
    public UIntPtr Reserved;
  }

  internal static unsafe class NativeMethods
  {
    internal const uint GENERIC_READ = 0x80000000u;
    internal const uint GENERIC_WRITE = 0x40000000u;
    internal const uint FILE_SHARE_READ = 0x00000001u;
    internal const uint FILE_SHARE_WRITE = 0x00000002u;
    internal const uint OPEN_EXISTING = 3u;
    /// <summary>
    /// These two flags are OR-ed to list only devices that are present and to return their
    /// interfaces rather than the devices themselves.
    /// </summary>
    internal const uint DIGCF_PRESENT = 0x00000002u;
    internal const uint DIGCF_DEVICEINTERFACE = 0x00000010u;

    /// <summary>
    /// Declared Cdecl because the C runtime uses that convention; blocks from this malloc must be
    /// released with this free.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* malloc(UIntPtr size);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void free(void* memblock);

    [DllImport("kernel32.dll")]
    internal static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    [DllImport("kernel32.dll")]
    internal static extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    /// <summary>
    /// Win32 BOOL results come back as int, where nonzero means success.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern int TryEnterCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    [DllImport("kernel32.dll")]
    internal static extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    [DllImport("kernel32.dll")]
    internal static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void* CreateFileW(
      char* fileName,
      uint desiredAccess,
      uint shareMode,
      void* securityAttributes,
      uint creationDisposition,
      uint flagsAndAttributes,
      void* templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int CloseHandle(void* handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int ReadFile(void* file, void* buffer, uint numberOfBytesToRead, uint* numberOfBytesRead, void* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int WriteFile(void* file, void* buffer, uint numberOfBytesToWrite, uint* numberOfBytesWritten, void* overlapped);

    /// <summary>
    /// Fills in the interface class GUID that HID devices register, which is what the SetupDi
    /// lookups enumerate.
    /// </summary>
    [DllImport("hid.dll")]
    internal static extern void HidD_GetHidGuid(Guid* hidGuid);

    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern void* SetupDiGetClassDevsW(Guid* classGuid, char* enumerator, void* hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern int SetupDiEnumDeviceInterfaces(
      void* deviceInfoSet,
      void* deviceInfoData,
      Guid* interfaceClassGuid,
      uint memberIndex,
      _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData);

    /// <summary>
    /// Usually called twice: once with a null buffer to learn requiredSize, then again with a
    /// buffer of that size whose cbSize is set.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern int SetupDiGetDeviceInterfaceDetailW(
      void* deviceInfoSet,
      _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData,
      _SP_DEVICE_INTERFACE_DETAIL_DATA_W* deviceInterfaceDetailData,
      uint deviceInterfaceDetailDataSize,
      uint* requiredSize,
      void* deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern int SetupDiDestroyDeviceInfoList(void* deviceInfoSet);
  }
}
