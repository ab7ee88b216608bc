/*
 * Carries one ConnectionSession with a connection-change event; its text is the session's own
 * ToString.
 */
using System;

namespace QualeRel.BToE.Service.Util
{
    public class ConnectionChangeEventArgs : EventArgs
    {
        public ConnectionChangeEventArgs(ConnectionSession session)
        {
            Session = session;
        }

        public ConnectionSession Session { get; private set; }

        public override string ToString()
        {
            return Session.ToString();
        }
    }
}
