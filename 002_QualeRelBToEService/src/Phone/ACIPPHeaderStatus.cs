/*
 * Hb names alias 0 and 1, so either name may print.
 */
namespace QualeRel.BToE.Service.Phone
{
    public enum ACIPPHeaderStatus : byte
    {
        Success = 0x00,
        HbSuccess = 0x00,
        Failed = 0x01,
        HbFailed = 0x01,
        InvalidPairCode = 0x09
    }
}
