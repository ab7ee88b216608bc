/*
 * TCP link abstraction that raises connection and data events and sends bytes. Enable and Disable
 * report success as a bool, and failIfBusy defaults to false.
 */
using System;
using System.Net;

namespace QualeRel.BToE.Service.Util
{
    public interface ITcpWraper
    {
        event EventHandler<ConnectionChangeEventArgs> ConnectionChanged;
        event EventHandler<DataReceivedEventArgs> DataReceived;

        void Send(byte[] data);
        bool Enable(IPEndPoint endPoint, bool reconnect, bool failIfBusy = false);
        bool Disable(bool failIfBusy = false);
    }

}
