/*
 * Tests UpdateProcess, UsbHidLink, LinkProtocol and CanPacket together. Each test records what
 * UpdateProcess reports through its layout, status and progress callbacks, and reads the files
 * that appear in a fresh temporary directory. The constructor names that directory and the bus
 * nodes in process-wide environment variables. The tests then assert the order of the layout
 * codes, the last status, the flashed bytes and the wire format of the CAN frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DRCACUpdate;
using UsbLink;
using Utilities;
using Xunit;

namespace DRCACUpdate.Tests
{
    /// <summary>
    /// Runs UpdateProcess as MainWindow joins it, against the adapter stand-in in stubs/, which
    /// the environment sets up: units 1 and 3 on the bus unless a test says otherwise.
    /// </summary>
    public class UpdateProcessTests
    {
        /// <summary>
        /// Callback recorders passed to UpdateProcess; xUnit builds a new instance per test, so
        /// each test starts with empty lists.
        /// </summary>
        private readonly List<int> layouts = new List<int>();
        private readonly List<string> statuses = new List<string>();
        private readonly List<double> progress = new List<double>();
        /// <summary>
        /// A random directory per instance keeps one test's unit and ping files from leaking into
        /// another's assertions.
        /// </summary>
        private readonly string stubDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UpdateProcessTests()
        {
            Directory.CreateDirectory(stubDir);
            Environment.SetEnvironmentVariable("DRCAC_STUB_DIR", stubDir);
            Environment.SetEnvironmentVariable("DRCAC_STUB_NODES", "1,3");
            // Cleared each time because ForeignAdapterIsNotFound sets it and never resets it, and
            // environment variables outlive the test instance.
            Environment.SetEnvironmentVariable("DRCAC_STUB_PID", null);
        }

        /// <summary>
        /// Reads the embedded resources as Window_Loaded does.
        /// </summary>
        private UpdateProcess CreateProcess()
        {
            Stream s = typeof(UpdateProcess).Assembly.GetManifestResourceStream("DRCACUpdate.Resources.startaddr.txt");
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            // startaddr.txt holds the start address as hexadecimal text; Convert.ToUInt32 with
            // base 16 parses it.
            uint microStartAddress = Convert.ToUInt32(Encoding.Default.GetString(b), 16);
            BinImage microImage = new BinImage(typeof(UpdateProcess).Assembly.GetManifestResourceStream("DRCACUpdate.Resources.micro.bin"), microStartAddress);
            return new UpdateProcess(microImage, microStartAddress, layouts.Add, statuses.Add, progress.Add);
        }

        /// <summary>
        /// The expected content of a flashed unit, taken from the same resource as the image passed
        /// to BinImage.
        /// </summary>
        private static byte[] MicroImageBytes()
        {
            MemoryStream image = new MemoryStream();
            typeof(UpdateProcess).Assembly.GetManifestResourceStream("DRCACUpdate.Resources.micro.bin").CopyTo(image);
            return image.ToArray();
        }

        [Fact]
        public void DiscoveryReadsTheNetworkTable()
        {
            UpdateProcess process = CreateProcess();
            process.InitializeThread();

            // Discovery reports layout 0 and then 4. The four network-table slots hold the
            // DRCAC_STUB_NODES entries in order, and the empty slots read as 0.
            Assert.Equal(new[] { 0, 4 }, layouts);
            Assert.Equal(new byte[] { 1, 3, 0, 0 }, process.NetworkTable);
        }

        [Fact]
        public void UpdateFlashesTheSelectedUnit()
        {
            UpdateProcess process = CreateProcess();
            process.InitializeThread();
            process.UpdateThread((byte)3);

            // The update appends layouts 1 and 2 after discovery's 0 and 4; 2 marks the successful
            // end.
            Assert.Equal(new[] { 0, 4, 1, 2 }, layouts);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal("update complete, press DRC AC push button", statuses[statuses.Count - 1]);
            Assert.Equal(MicroImageBytes(), File.ReadAllBytes(Path.Combine(stubDir, "unit3.bin")));
            // Only the selected node is written; node 1 is also on the bus but gets no file.
            Assert.False(File.Exists(Path.Combine(stubDir, "unit1.bin")));
        }

        [Fact]
        public void PingReachesTheUnit()
        {
            UpdateProcess process = CreateProcess();
            process.InitializeThread();

            // As DrcacDiscoverButton_Click sends it for the button tagged "3".
            CanPacket pingPacket = new CanPacket(CanPacket.CAN_NETWORK_PING_EXT_ID | (3u << 24), CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, new byte[] { 0x01 });
            // CAN_NO_ANSWER_NEEDED means no answer is awaited, so the write-only request returns 0
            // once the write succeeds. 3u << 24 puts node 3 into bits 24 and up of the ping
            // identifier.
            int result = process.hidLink.ExecuteWriteRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(pingPacket.ToByteStream(), CanPacket.CAN_NO_ANSWER_NEEDED), 1000);

            Assert.Equal(0, result);
            Assert.Equal(new[] { "unit 3 ping" }, File.ReadAllLines(Path.Combine(stubDir, "pings.txt")));
        }

        [Fact]
        public void LinkInitAndFinalOnTheAdapter()
        {
            DeviceReport[] devices = UsbHidLink.GetAvailableDeviceList(LinkProtocol.CreateSystemQuery_REQ_Packet(), UpdateProcess.USB_VID);
            UsbHidLink link = new UsbHidLink();

            Assert.Single(devices);
            Assert.Contains(UpdateProcess.APPLICATION_USB_DEVICE_ADDRESS, devices[0].deviceAddress);
            // Byte 4 of a reply is the answer code, so an acknowledged query shows ACKNOWLEDGE
            // there.
            Assert.Equal(LinkProtocol.ACKNOWLEDGE, devices[0].reportData[4]);
            Assert.True(link.Init(devices[0].deviceAddress, LinkProtocol.CreateSystemQuery_REQ_Packet()));
            Assert.True(link.IsDeviceAttached);
            Assert.Equal(LinkProtocol.ACKNOWLEDGE, link.QueryReport[4]);
            Assert.True(link.Final());
            Assert.False(link.IsDeviceAttached);
            // Final detaches the link and drops the stored query reply.
            Assert.Null(link.QueryReport);
        }

        [Fact]
        public void ForeignAdapterIsNotFound()
        {
            // An adapter with this product ID does not match, so discovery stops with layout 3 and
            // a single status.
            Environment.SetEnvironmentVariable("DRCAC_STUB_PID", "0200");
            CreateProcess().InitializeThread();

            Assert.Equal(new[] { 0, 3 }, layouts);
            Assert.Equal(new[] { "device not found" }, statuses);
        }

        [Fact]
        public void UpdateOfAnAbsentNodeFails()
        {
            UpdateProcess process = CreateProcess();
            process.InitializeThread();
            process.UpdateThread((byte)2);

            // Node 2 is not in the table, so the update ends in layout 3 and "update error". The
            // same UpdateProcess can still be used afterwards.
            Assert.Equal(new[] { 0, 4, 1, 3 }, layouts);
            Assert.Equal("update error", statuses[statuses.Count - 1]);

            // A retry on a unit that answers completes.
            process.UpdateThread((byte)3);

            Assert.Equal(new[] { 0, 4, 1, 3, 1, 2 }, layouts);
        }

        [Fact]
        public void UpdateWithoutLinkIsAConnectionError()
        {
            // Without InitializeThread there is no attached link, so UpdateThread reports layout 3
            // only.
            CreateProcess().UpdateThread((byte)1);

            Assert.Equal(new[] { 3 }, layouts);
            Assert.Equal(new[] { "connection error" }, statuses);
        }

        [Fact]
        public void CanPacketByteStream()
        {
            // 0x00A10000 | 0x03000000 | 0x2C = 0x03A1002C goes out big-endian, followed by flags
            // 0x01 (extended, not remote), length 2 and the data.
            Assert.Equal(new byte[] { 0x03, 0xA1, 0x00, 0x2C, 0x01, 0x02, 0xAB, 0xCD },
                         new CanPacket(CanPacket.CAN_UPDATE_WRITE_EXT_ID_MASK | 3u << 24 | 0x2C, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, new byte[] { 0xAB, 0xCD }).ToByteStream());
            // With null data the frame has only the six header bytes: identifier 0x01A00700, flags
            // 0x01 and length 0.
            Assert.Equal(new byte[] { 0x01, 0xA0, 0x07, 0x00, 0x01, 0x00 },
                         new CanPacket(CanPacket.CAN_UPDATE_COMPLETE_EXT_ID | 1u << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, null).ToByteStream());
        }
    }
}
