/*
 * Network link states, from disabled through connecting to reconnecting.
 */
namespace QualeRel.BToE.Service.Util
{
    public enum NetworkStates
    {
        Disabled,
        Connecting,
        Connected,
        Reconnecting
    }
}
