/*
 * Runs device discovery and a CAN-based image transfer through a USB HID link, and reports only
 * through the three callbacks given to the constructor. InitializeThread opens the single matching
 * device and reads a four-entry node table. UpdateThread then runs BinUpdateWorker, which sends a
 * fixed command sequence: reboot, erase, start with size, address, data rows, flash erase and
 * complete. Each command must be acknowledged before the next is sent. hidLink and NetworkTable
 * are public and shared with the window, and updateError carries a worker failure back to
 * UpdateThread. InitializeThread must create hidLink first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System;
using UsbLink;
using Utilities;

namespace DRCACUpdate
{
    /// <summary>
    /// Layout values 0 to 4 select the window states handled in MainWindow.OnUpdateLayout; progress
    /// values are percentages.
    /// </summary>
    public delegate void UpdateLayoutCallback(int layout);
    public delegate void UpdateStatusCallback(string status);
    public delegate void UpdateProgressCallback(double progress);
    public class UpdateProcess
    {
        /// <summary>
        /// The vendor ID filters the device list, and the VID/PID string is matched as a substring
        /// of the device address.
        /// </summary>
        public const string USB_VID = "31F2";
        public const string APPLICATION_USB_DEVICE_ADDRESS = "VID_31F2&PID_0103";

        private BinImage binMicroImage;
        private uint microStartAddress; 
        /// <summary>
        /// Four node entries copied from reply bytes 5 to 8. They are zero until the first
        /// successful read, and a later failed read leaves the previous values in place.
        /// </summary>
        public byte[] NetworkTable;
        /// <summary>
        /// Manual-reset events stay set until Reset is called; UpdateThread resets updateError at
        /// the start of each run.
        /// </summary>
        private ManualResetEvent microUpdateComplete, updateError;

        /// <summary>
        /// A new link is created on each InitializeThread call; the window also sends pings through
        /// it.
        /// </summary>
        public UsbHidLink hidLink;

        private UpdateProgressCallback updateProgressCallback;
        private UpdateStatusCallback updateStatusCallback;
        private UpdateLayoutCallback updateLayoutCallback;

        public UpdateProcess(BinImage microImage, uint startAddress, UpdateLayoutCallback layoutCallback, UpdateStatusCallback statusCallback, UpdateProgressCallback progressCallback)
        {
            this.binMicroImage = microImage;
            this.microStartAddress = startAddress;
            this.NetworkTable = new byte[4];

            this.updateLayoutCallback = layoutCallback;
            this.updateStatusCallback = statusCallback;
            this.updateProgressCallback = progressCallback;

            this.microUpdateComplete = new ManualResetEvent(false);
            this.updateError = new ManualResetEvent(false);
        }

        /// <summary>
        /// Layout 0 is raised only after the device query returns. The init failure and the
        /// wrong-device case raise layout 3 and return. Every other path ends with layout 4,
        /// including no devices or more than one device, and in those cases NetworkTable is left
        /// unchanged.
        /// </summary>
        public void InitializeThread()
        {
            ByteArray readBuffer = new ByteArray();
            hidLink = new UsbHidLink();

            DeviceReport[] devices = UsbHidLink.GetAvailableDeviceList(LinkProtocol.CreateSystemQuery_REQ_Packet(), UpdateProcess.USB_VID);
            updateLayoutCallback?.Invoke(0);

            if (devices != null)
            {
                if (devices.Length == 1)
                {
                    if (devices[0].deviceAddress.Contains(APPLICATION_USB_DEVICE_ADDRESS))
                    {
                        // The same query packet used for listing is given to Init.
                        if (hidLink.Init(devices[0].deviceAddress, LinkProtocol.CreateSystemQuery_REQ_Packet()))
                        {
                            // A return of 0 means the request succeeded. With any other return the
                            // table is kept, and the method still finishes with the ready layout.
                            if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanNetworkTable_REQ_Packet(), ref readBuffer, 10000) == 0)
                            {
                                this.NetworkTable[0] = readBuffer[5];
                                this.NetworkTable[1] = readBuffer[6];
                                this.NetworkTable[2] = readBuffer[7];
                                this.NetworkTable[3] = readBuffer[8];
                            }
                        }
                        else
                        {
                            updateStatusCallback?.Invoke("device error");
                            updateLayoutCallback?.Invoke(3);
                            return;
                        }
                    }
                    else
                    {
                        updateStatusCallback?.Invoke("device not found");
                        updateLayoutCallback?.Invoke(3);
                        return;
                    }  

                }

            }

            updateLayoutCallback?.Invoke(4);
        }

        /// <summary>
        /// The parameter is the boxed node byte from the window. Without an attached device on
        /// hidLink, the method reports a connection error with layout 3.
        /// </summary>
        public void UpdateThread(object parameter)
        {
            if((hidLink != null) && (hidLink.IsDeviceAttached))
            {
                updateError.Reset();
              if (binMicroImage != null)
                {                    
                    // A node of 0, sent when no radio button is checked, is passed on unchanged.
                    this.BinUpdateWorker(Convert.ToByte(parameter));
                }

                // WaitOne(0) tests the event without blocking; updateError is cleared above for
                // each update and set only by BinUpdateWorker.
                if (!updateError.WaitOne(0))
                {
                    updateStatusCallback?.Invoke("update complete, press DRC AC push button");
                    updateLayoutCallback?.Invoke(2);
                }
            }
            else
            {
                updateStatusCallback?.Invoke("connection error");
                updateLayoutCallback?.Invoke(3);
            }
        }

        /// <summary>
        /// Each step builds an extended CAN frame whose ID is the command ID OR'ed with node
        /// &lt;&lt; 24; node 2, for example, adds 0x02000000. The frame is wrapped with the same ID
        /// as the expected answer, and the method waits up to 5000 ms. A step succeeds only if the
        /// request returns 0 and reply byte 4 equals ACKNOWLEDGE. Any failure falls out of the
        /// nested ifs to the error tail.
        /// </summary>
        private void BinUpdateWorker(byte nodeAddress)
        {
            ByteArray readBuffer = new ByteArray();

            updateLayoutCallback?.Invoke(1);
            updateProgressCallback?.Invoke(0);

            updateStatusCallback?.Invoke("waiting device...");

            // The reboot frame carries the single byte 0x01; after it is acknowledged, there is a
            // 500 ms pause before the erase command.
            CanPacket jumpToApplication = new CanPacket(CanPacket.CAN_UPDATE_REBOOT_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, new byte[] { 0x01 });

            // Cleared before each request so that the byte checked at index 4 comes from this
            // exchange.
            readBuffer.Clear();
            if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(jumpToApplication.ToByteStream(), CanPacket.CAN_UPDATE_REBOOT_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
            {
                if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                {
                    Thread.Sleep(500);
                    updateStatusCallback?.Invoke("erasing memory...");

                    CanPacket startFlashErase = new CanPacket(CanPacket.CAN_UPDATE_ERASE_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, null);

                    readBuffer.Clear();
                    if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(startFlashErase.ToByteStream(), CanPacket.CAN_UPDATE_ERASE_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
                    {
                        if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                        {
                            Thread.Sleep(500);

                            // The size is sent big-endian: a DataSize of 128000 (0x0001F400)
                            // becomes the bytes 00 01 F4 00.
                            uint programDataSize = binMicroImage.DataSize;

                            CanPacket updateStart = new CanPacket(CanPacket.CAN_UPDATE_START_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE,
                                                                       new byte[] { (byte)((programDataSize >> 24) & 0xFF), (byte)((programDataSize >> 16) & 0xFF), (byte)((programDataSize >> 8) & 0xFF), (byte)((programDataSize & 0xFF)) });

                            readBuffer.Clear();
                            if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(updateStart.ToByteStream(), CanPacket.CAN_UPDATE_START_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
                            {
                                if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                                {
                                    // The start address goes big-endian in the same way: 0x8000
                                    // becomes 00 00 80 00.
                                    uint writeAddress = microStartAddress;

                                    CanPacket startFlashWrite = new CanPacket(CanPacket.CAN_UPDATE_ADDRESS_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE,
                                                                              new byte[] { (byte)((writeAddress >> 24) & 0xFF), (byte)((writeAddress >> 16) & 0xFF), (byte)((writeAddress >> 8) & 0xFF), (byte)((writeAddress & 0xFF)) });

                                    readBuffer.Clear();
                                    if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(startFlashWrite.ToByteStream(), CanPacket.CAN_UPDATE_ADDRESS_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
                                    {                                        
                                        if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                                        {

                                            updateStatusCallback?.Invoke("writing data...");

                                            bool transferError = false;

                                            // Each row is copied into a fresh array and sent as
                                            // one frame. The row index modulo 256 fills the low
                                            // byte of the ID, so row 300 carries 44. Progress is
                                            // (i + 1) / Rows.Length * 100 truncated to an int: the
                                            // first of three rows gives 33, the last gives 100.
                                            for (int i = 0; i < binMicroImage.Rows.Length; i++)
                                            {
                                                byte[] data = new byte[binMicroImage.Rows[i].Data.Length];
                                                Array.Copy(binMicroImage.Rows[i].Data, data, binMicroImage.Rows[i].Data.Length);

                                                
                                                CanPacket startWrite = new CanPacket(CanPacket.CAN_UPDATE_WRITE_EXT_ID_MASK | (uint)nodeAddress << 24 | (uint)(i % 256),
                                                                                     CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE,
                                                                                     data);

                                                readBuffer.Clear();
                                                if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(startWrite.ToByteStream(), CanPacket.CAN_UPDATE_WRITE_EXT_ID_MASK | (uint)nodeAddress << 24 | (uint)(i % 256)), ref readBuffer, 5000) == 0)
                                                {
                                                    if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                                                    {
                                                        updateProgressCallback?.Invoke((int)((double)(i + 1) / binMicroImage.Rows.Length * 100));
                                                        Thread.Sleep(5);
                                                    }
                                                    else
                                                    {
                                                        // A negative reply or a failed request ends the
                                                        // loop, and transferError then skips all later
                                                        // steps.
                                                        transferError = true;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    transferError = true;
                                                    break;
                                                }
                                            }

                                            if (!transferError)
                                            {
                                                updateStatusCallback?.Invoke("erasing flash...");


                                                // Steps i from 0 to 122880 in 4096-byte increments,
                                                // 31 commands in all. Each carries its offset
                                                // big-endian; the third, for example, sends 00 00 20
                                                // 00. Each acknowledgement is followed by a 10 ms
                                                // pause.
                                                for (uint i = 0; i < 124 * 1024; i += 4 * 1024)
                                                {
                                                    CanPacket eraseFlash = new CanPacket(CanPacket.CAN_UPDATE_FLASH_ERASE_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE,
                                                                                         new byte[] { (byte)((i >> 24) & 0xFF), (byte)((i >> 16) & 0xFF), (byte)((i >> 8) & 0xFF), (byte)((i & 0xFF)) });

                                                    readBuffer.Clear();
                                                    if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(eraseFlash.ToByteStream(), CanPacket.CAN_UPDATE_FLASH_ERASE_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
                                                    {
                                                        if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                                                        {
                                                            Thread.Sleep(10);
                                                        }
                                                        else
                                                        {
                                                            transferError = true;
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        transferError = true;
                                                        break;
                                                    }

                                                }
                                            }

                                            if (!transferError)
                                            {
                                                // Status and 100% progress are reported before the
                                                // complete command is sent; if that command fails,
                                                // the error tail replaces the status.
                                                updateStatusCallback?.Invoke("update completed");
                                                updateProgressCallback?.Invoke(100);

                                                CanPacket updateComplete = new CanPacket(CanPacket.CAN_UPDATE_COMPLETE_EXT_ID | (uint)nodeAddress << 24, CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, null);

                                                readBuffer.Clear();
                                                if (hidLink.ExecuteReadRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(updateComplete.ToByteStream(), CanPacket.CAN_UPDATE_COMPLETE_EXT_ID | (uint)nodeAddress << 24), ref readBuffer, 5000) == 0)
                                                {
                                                    if (readBuffer[4] == LinkProtocol.ACKNOWLEDGE)
                                                    {
                                                        Thread.Sleep(500);
                                                        // Returning here skips the error tail, so
                                                        // updateError stays reset and UpdateThread reports
                                                        // success.
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }                     

                    }
                }
            }

            // Every failed step ends here. Setting updateError stops UpdateThread from replacing
            // layout 3 with the success layout.
            updateStatusCallback?.Invoke("update error");
            updateLayoutCallback?.Invoke(3);
            updateError.Set();

        }

        /// <summary>
        /// Concatenates two upper-case hex digits per byte, so {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        private string ByteCollectionToString(ICollection<byte> collection)
        {
            string str = string.Empty;
            foreach (byte b in collection)
            {
                str += b.ToString("X2");
            }
            return str.Trim();
        }

        /// <summary>
        /// Has the signature of a BackgroundWorker completion handler and signals
        /// microUpdateComplete.
        /// </summary>
        private void UpdateMicroWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            microUpdateComplete.Set();
        }

    }


}
