/*
 * Acts only on a header with status InvalidPairCode. It disables the phone and then leaves paired
 * mode. If Disable returns false, it only logs an error and the pairing mode stays as it is.
 */
using QualeRel.BToE.Service.Util;
using log4net;

namespace QualeRel.BToE.Service.Phone.Actions
{
    class PairCodeAction : BaseAction
    {
        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            if (header.Status == ACIPPHeaderStatus.InvalidPairCode)
            {
                _log.Warn("Invalid pair code");
                if (Phone.Disable(true))
                {
                    Phone.SetPairedMode(false, session);
                }
                else
                {
                    _log.Error("cannot Disable while busy with other requests ... ");
                }
            }
        } 
    }
}
