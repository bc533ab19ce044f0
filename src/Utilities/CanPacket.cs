namespace Utilities
{
    /// <summary>
    /// One CAN frame as the adapter takes it: the identifier big-endian, a flags byte (bit 0
    /// extended, bit 1 remote), the data length and up to 8 data bytes.
    /// </summary>
    public class CanPacket
    {
        public const bool EXT_ENABLE = true;
        public const bool RTR_DISABLE = false;

        /// <summary>
        /// 29-bit extended identifiers. Bits 24 and up stay 0 for the node address that the
        /// callers OR in; the WRITE one keeps its low byte 0 for the row index.
        /// </summary>
        public const uint CAN_NETWORK_PING_EXT_ID = 0x00A00100;
        public const uint CAN_UPDATE_REBOOT_EXT_ID = 0x00A00200;
        public const uint CAN_UPDATE_ERASE_EXT_ID = 0x00A00300;
        public const uint CAN_UPDATE_START_EXT_ID = 0x00A00400;
        public const uint CAN_UPDATE_ADDRESS_EXT_ID = 0x00A00500;
        public const uint CAN_UPDATE_FLASH_ERASE_EXT_ID = 0x00A00600;
        public const uint CAN_UPDATE_COMPLETE_EXT_ID = 0x00A00700;
        public const uint CAN_UPDATE_WRITE_EXT_ID_MASK = 0x00A10000;

        /// <summary>
        /// Answer identifier that no frame can carry: the adapter sends the frame and waits for no
        /// answer.
        /// </summary>
        public const uint CAN_NO_ANSWER_NEEDED = 0xFFFFFFFF;

        private uint id;
        private bool extended, remote;
        private byte[] data;

        /// <summary>
        /// data may be null for a frame without data.
        /// </summary>
        public CanPacket(uint id, bool extended, bool remote, byte[] data)
        {
            this.id = id;
            this.extended = extended;
            this.remote = remote;
            this.data = data ?? new byte[0];
        }

        public byte[] ToByteStream()
        {
            byte[] stream = new byte[6 + data.Length];
            stream[0] = (byte)((id >> 24) & 0xFF);
            stream[1] = (byte)((id >> 16) & 0xFF);
            stream[2] = (byte)((id >> 8) & 0xFF);
            stream[3] = (byte)(id & 0xFF);
            stream[4] = (byte)((extended ? 0x01 : 0x00) | (remote ? 0x02 : 0x00));
            stream[5] = (byte)data.Length;
            data.CopyTo(stream, 6);
            return stream;
        }
    }
}
