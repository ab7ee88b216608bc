/*
 * Pairing states; the dispatcher connects the driver only on Paired.
 */
namespace QualeRel.BToE.Service.Phone
{
    public enum PairingStates
    {
        Disabled,
        Pairing,
        Paired,
        Failed,
        InvalidPairCode
    }
}
