using System.Net;

namespace QualeRel.BToE.Service.Util
{
    /// <summary>
    /// One state of the TCP link: its network state, the phone end point and whether a lost
    /// connection is retried. A request (Enable/Disable) carries no state yet.
    /// </summary>
    public class ConnectionSession
    {
        public ConnectionSession(NetworkStates networkState, IPEndPoint endPoint)
            : this(networkState, endPoint, false)
        {
        }

        public ConnectionSession(NetworkStates networkState, IPEndPoint endPoint, bool autoReconnect)
        {
            NetworkState = networkState;
            EndPoint = endPoint;
            AutoReconnect = autoReconnect;
        }

        public ConnectionSession(IPEndPoint endPoint, bool reconnect)
            : this(NetworkStates.Disabled, endPoint, reconnect)
        {
        }

        public NetworkStates NetworkState { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public bool AutoReconnect { get; private set; }

        public string ToLogString()
        {
            return string.Format("{0}{1}", NetworkState, AutoReconnect ? " (auto reconnect)" : "");
        }

        public override string ToString()
        {
            return string.Format("Session: {0}, EndPoint: {1}", ToLogString(), EndPoint == null ? "none" : EndPoint.ToString());
        }
    }
}
