using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UsbLink
{
  public partial class UsbHidLink
  {
    /// <summary>
    /// Every present HID interface whose path holds VID_vid, with the path upper-cased as
    /// deviceAddress and the reply to queryData as reportData (null when the device did not
    /// answer); null when the device list cannot be had.
    /// </summary>
    public static unsafe DeviceReport[] GetAvailableDeviceList(ByteArray queryData, string vid)
    {
      List<IntPtr> details = UsbHidLink.GetPresentInterfaceDetails();
      if (details == null)
        return null;
      List<DeviceReport> devices = new List<DeviceReport>();
      using (UsbHidLink link = new UsbHidLink())
      {
        foreach (IntPtr detail in details)
        {
          // Windows gives HID paths in lower case and opens them in any case.
          string path = new string(&((_SP_DEVICE_INTERFACE_DETAIL_DATA_W*) detail)->DevicePath).ToUpperInvariant();
          if (path.Contains(("VID_" + vid).ToUpperInvariant()))
          {
            DeviceReport device = new DeviceReport();
            device.deviceAddress = path;
            ByteArray report = new ByteArray();
            if (link.GetDeviceReport((_SP_DEVICE_INTERFACE_DETAIL_DATA_W*) detail, queryData, ref report))
              device.reportData = report;
            devices.Add(device);
          }
          NativeMethods.free((void*) detail);
        }
      }
      return devices.ToArray();
    }

    /// <summary>
    /// Writes request and reads one reply within timeout ms: 0 on success, reply then holding
    /// its bytes; non-zero when the link is not attached, the device went away, or the write or
    /// read failed or timed out.
    /// </summary>
    public int ExecuteReadRequest(ByteArray request, ref ByteArray reply, int timeout)
    {
      ByteArray received = new ByteArray();
      int result = this.ExecuteRequest(request, received, timeout);
      if (result == 0)
        reply = received;
      return result;
    }

    /// <summary>
    /// Writes request without reading a reply; same result as ExecuteReadRequest.
    /// </summary>
    public int ExecuteWriteRequest(ByteArray request, int timeout) => this.ExecuteRequest(request, null, timeout);

    /// <summary>
    /// The UI thread's ping and a worker's update can overlap, so requests go one at a time
    /// through lockObject.
    /// </summary>
    private unsafe int ExecuteRequest(ByteArray request, ByteArray reply, int timeout)
    {
      if (this.lockObject == null)
        return -1;
      NativeMethods.EnterCriticalSection(this.lockObject);
      try
      {
        if (!this.isDeviceAttached || this.detailedInterfaceDataStructure == null)
          return -1;
        return this.Transfer(this.detailedInterfaceDataStructure, request, reply, timeout);
      }
      finally
      {
        NativeMethods.LeaveCriticalSection(this.lockObject);
      }
    }

    /// <summary>
    /// The detail of the present HID interface whose path is deviceAddress, in any case; null when
    /// there is none. It is allocated with malloc, since Final and DeviceRemoved free it.
    /// </summary>
    private unsafe _SP_DEVICE_INTERFACE_DETAIL_DATA_W* CheckIfPresentAndGetUSBDevicePath(string deviceAddress)
    {
      _SP_DEVICE_INTERFACE_DETAIL_DATA_W* found = null;
      List<IntPtr> details = UsbHidLink.GetPresentInterfaceDetails();
      if (details != null)
      {
        foreach (IntPtr detail in details)
        {
          if (found == null && string.Equals(new string(&((_SP_DEVICE_INTERFACE_DETAIL_DATA_W*) detail)->DevicePath), deviceAddress, StringComparison.OrdinalIgnoreCase))
            found = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*) detail;
          else
            NativeMethods.free((void*) detail);
        }
      }
      return found;
    }

    private unsafe bool GetDeviceReport(_SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail, ByteArray queryData, ref ByteArray report)
    {
      return this.Transfer(detail, queryData, report, 1000) == 0;
    }

    /// <summary>
    /// The SetupAPI detail of every present HID interface, each allocated with malloc for the
    /// caller to keep or free; null when the device list cannot be had.
    /// </summary>
    private static unsafe List<IntPtr> GetPresentInterfaceDetails()
    {
      Guid hidGuid;
      NativeMethods.HidD_GetHidGuid(&hidGuid);
      void* deviceInfoSet = NativeMethods.SetupDiGetClassDevsW(&hidGuid, null, null, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
      if ((IntPtr) deviceInfoSet == new IntPtr(-1))
        return null;
      List<IntPtr> details = new List<IntPtr>();
      _SP_DEVICE_INTERFACE_DATA interfaceData = new _SP_DEVICE_INTERFACE_DATA();
      interfaceData.cbSize = (uint) sizeof(_SP_DEVICE_INTERFACE_DATA);
      for (uint index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, null, &hidGuid, index, &interfaceData) != 0; ++index)
      {
        uint requiredSize = 0;
        NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, null, 0u, &requiredSize, null);
        _SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*) NativeMethods.malloc((UIntPtr) requiredSize);
        // cbSize is the size of the fixed part as SetupAPI packs it: 8 in a 64-bit process, 6 in
        // a 32-bit one.
        detail->cbSize = IntPtr.Size == 8 ? 8u : 6u;
        if (NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, detail, requiredSize, null, null) != 0)
          details.Add((IntPtr) detail);
        else
          NativeMethods.free((void*) detail);
      }
      NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
      return details;
    }

    /// <summary>
    /// Opens the device, writes request as one output report and, unless reply is null, reads
    /// one input report of the same length into it; the write and the read run on their own
    /// threads so that timeout holds. 0 on success, 1 when the device cannot be opened (it went
    /// away), 2 when the write and 3 when the read failed or timed out.
    /// </summary>
    private unsafe int Transfer(_SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail, ByteArray request, ByteArray reply, int timeout)
    {
      void* handle = NativeMethods.CreateFileW(&detail->DevicePath, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, null, NativeMethods.OPEN_EXISTING, 0u, null);
      if ((IntPtr) handle == new IntPtr(-1))
      {
        this.DeviceRemoved();
        return 1;
      }
      try
      {
        IntPtr device = (IntPtr) handle;
        byte[] output = request.GetArray();
        byte[] input = new byte[output.Length];
        bool written = false;
        uint read = 0;
        Stopwatch watch = Stopwatch.StartNew();
        this.WriteRequestThread = new Thread(() =>
        {
          uint count;
          fixed (byte* data = output)
            written = NativeMethods.WriteFile((void*) device, data, (uint) output.Length, &count, null) != 0 && count == output.Length;
        });
        this.WriteRequestThread.IsBackground = true;
        this.WriteRequestThread.Start();
        if (!this.WriteRequestThread.Join(timeout) || !written)
          return 2;
        if (reply == null)
          return 0;
        this.ReadRequestThread = new Thread(() =>
        {
          uint count;
          fixed (byte* data = input)
            read = NativeMethods.ReadFile((void*) device, data, (uint) input.Length, &count, null) != 0 ? count : 0u;
        });
        this.ReadRequestThread.IsBackground = true;
        this.ReadRequestThread.Start();
        if (!this.ReadRequestThread.Join(Math.Max(0, timeout - (int) watch.ElapsedMilliseconds)) || read == 0)
          return 3;
        reply.Clear();
        for (int i = 0; i < read; ++i)
          reply.Add(input[i]);
        return 0;
      }
      finally
      {
        NativeMethods.CloseHandle(handle);
      }
    }
  }
}
