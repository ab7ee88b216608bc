/*
 * Event data giving the reason for a pending restart. Cancel starts false, and a handler may set
 * it to stop the restart.
 */
using System.ComponentModel;

namespace QualeRel.BToE.View
{
    public class ResetEventArgs : CancelEventArgs
    {
        public RestartReason RestartReason { get; private set; }

        public ResetEventArgs(RestartReason reason)
            : base(false)
        {
            RestartReason = reason;
        }
    }
}
