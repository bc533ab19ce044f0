using DRCACUpdate;
using UsbLink;

namespace Utilities
{
    /// <summary>
    /// The adapter's HID reports, all REPORT_LENGTH bytes: report ID, message type, command,
    /// payload length, payload. A reply repeats the type with 0x80 set and the command,
    /// and carries the answer code at byte 4 and its data from byte 5.
    /// </summary>
    public static class LinkProtocol
    {
        private const int REPORT_LENGTH = 65;
        private const byte REPORT_ID = 0x00;

        private const byte MESSAGE_REQ = 0x01;
        private const byte MESSAGE_CMD_ACKCMD = 0x02;

        private const byte SYSTEM_QUERY = 0x01;
        private const byte SYSTEM_CAN_NETWORK_TABLE = 0x02;
        private const byte SYSTEM_CAN_WRITE = 0x03;

        public const byte ACKNOWLEDGE = (byte)MessageAnswerCodes.ACK;

        /// <summary>
        /// The adapter's identification query.
        /// </summary>
        public static ByteArray CreateSystemQuery_REQ_Packet()
        {
            return CreatePacket(MESSAGE_REQ, SYSTEM_QUERY, new byte[0]);
        }

        /// <summary>
        /// Asks which node addresses are on the CAN bus; the reply holds four slots at bytes 5 to
        /// 8, 0 for an empty one.
        /// </summary>
        public static ByteArray CreateSystemCanNetworkTable_REQ_Packet()
        {
            return CreatePacket(MESSAGE_REQ, SYSTEM_CAN_NETWORK_TABLE, new byte[0]);
        }

        /// <summary>
        /// The adapter sends canFrame on the bus and, unless answerId is
        /// CanPacket.CAN_NO_ANSWER_NEEDED, replies with the answer code of the unit's answer that
        /// carries answerId. Payload: answerId big-endian, then the frame.
        /// </summary>
        public static ByteArray CreateSystemCanWrite_CMD_ACKCMD_Packet(byte[] canFrame, uint answerId)
        {
            byte[] payload = new byte[4 + canFrame.Length];
            payload[0] = (byte)((answerId >> 24) & 0xFF);
            payload[1] = (byte)((answerId >> 16) & 0xFF);
            payload[2] = (byte)((answerId >> 8) & 0xFF);
            payload[3] = (byte)(answerId & 0xFF);
            canFrame.CopyTo(payload, 4);
            return CreatePacket(MESSAGE_CMD_ACKCMD, SYSTEM_CAN_WRITE, payload);
        }

        private static ByteArray CreatePacket(byte messageType, byte command, byte[] payload)
        {
            byte[] report = new byte[REPORT_LENGTH];
            report[0] = REPORT_ID;
            report[1] = messageType;
            report[2] = command;
            report[3] = (byte)payload.Length;
            payload.CopyTo(report, 4);
            return new ByteArray(report);
        }
    }
}
