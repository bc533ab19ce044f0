/*
 * Maps five answer-code names to byte values, ACK being zero.
 */
namespace DRCACUpdate
{
    public enum MessageAnswerCodes
    {
        ACK = 0x00,
        INVALID_DATA = 0x01,
        OUT_OF_BOUNDS = 0x02,
        DEVICE_OPERATION_ERROR = 0x03,
        NOT_AVAILABLE_FEATURE = 0xFF,
    }
}
