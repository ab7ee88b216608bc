/*
 * Header type byte, 1 to 8, choosing how a message from the phone is handled.
 */
namespace QualeRel.BToE.Service.Phone
{
    public enum ACIPPHeaderType : byte
    {
        TYPE_CONTROL = 1,
        TYPE_INTERRUPT = 2,
        TYPE_ISO = 3,
        TYPE_STARTUP = 4,
        TYPE_PAIR_STR = 5,
        TYPE_KEEPALIVE = 6,
        TYPE_USB_HB_STATE = 7,
        TYPE_PC_AUDIO_CONTROL = 8
    }
}
