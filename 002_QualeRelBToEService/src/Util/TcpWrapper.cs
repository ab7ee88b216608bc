/*
 * Keeps one outgoing TCP connection as a state machine run by a single background worker that the
 * constructor starts. Enable and Disable queue requests; the worker drains them, closes any
 * current socket and moves to Connecting, or to Disabled when a request has no endpoint.
 * Connecting and Reconnecting open a socket with a timeout. Connected loops on Receive and raises
 * DataReceived with the bytes so far, and a zero result moves to Reconnecting or Disabled. Each
 * change raises ConnectionChanged. The lock-guarded queue and two ManualResetEvents link callers,
 * the worker and Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using log4net;
using QualeRel.BToE.Service.Phone;
using QualeRel.BToE.Service.Util;
using QualeRel.BToE.Service.Properties;
using System.Threading.Tasks;

namespace QualeRel.BToE.Service.Util
{
    public class TcpWrapper : ITcpWraper
    {
        private static ILog _log = LogUtil.GetLogger("tcpLog");
        /// <summary>
        /// The connected socket that Send writes to; assigned after a successful connect and
        /// cleared by Close when that same socket is closed.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// Signalled by Enable and reset only by GetNextSession once the queue is empty. It wakes
        /// the Disabled wait and the exception back-off, and makes ConnectAndWait abort a pending
        /// connect.
        /// </summary>
        private ManualResetEvent _receivedNewSession = new ManualResetEvent(false);
        /// <summary>
        /// Tells Receive to close the socket and return 0. Set by Enable and by failed receives or
        /// sends; reset after each successful connect.
        /// </summary>
        private ManualResetEvent _shutdownConnection = new ManualResetEvent(false);

        /// <summary>
        /// Requests from Enable and Disable, read in order by the worker; guarded by
        /// _sessionRequestsLock.
        /// </summary>
        private Queue<ConnectionSession> _sessionRequests = new Queue<ConnectionSession>();
        private object _sessionRequestsLock = new object();

        public event EventHandler<ConnectionChangeEventArgs> ConnectionChanged;
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public TcpWrapper()
        {
            _log.Info("Welcome to TCP Log");
            // The worker loops forever, so every instance keeps a task running for its whole life.
            Task.Factory.StartNew(ConnectionWorker);
        }

        private void ConnectionWorker()
        {
            // Carry-over bytes: the list handed to DataReceived becomes this buffer and is put in
            // front of the next received data.
            List<byte> bufferData = new List<byte>();
            Socket socket = null;
            // The worker's own copy of the state. Sessions are replaced rather than changed, and
            // the first one is Disabled.
            ConnectionSession currentSession = new ConnectionSession(NetworkStates.Disabled, null);

            _log.Info("ConnectionWorker Start");

            while (true)
            {
                try
                {
                    // Get new request if exists
                    ConnectionSession newSession = GetNextSession();

                    if (newSession != null)
                    {
                        // Any state but Disabled may own a socket, including a Connecting attempt
                        // left from an earlier pass.
                        if (currentSession.NetworkState != NetworkStates.Disabled)
                        {
                            Close(socket);
                        }

                        ConnectionSession oldSessionForLog = currentSession;
                        // A null endpoint, as sent by Disable, means go Disabled.
                        if (newSession.EndPoint != null)
                        {
                            currentSession = new ConnectionSession(NetworkStates.Connecting, newSession.EndPoint, newSession.AutoReconnect);
                        }
                        else
                        {
                            currentSession = new ConnectionSession(NetworkStates.Disabled, newSession.EndPoint, newSession.AutoReconnect);
                        }

                        NotifyNewSession(currentSession, oldSessionForLog);
                        // Looping back drains further queued requests first. Only the last one
                        // decides the state, but each transition is notified.
                        continue;
                    }

                    // Handle Typess
                    if (currentSession.NetworkState == NetworkStates.Disabled)
                    {
                        _log.Debug("before _receivedNewSession.WaitOne() - waiting for new request");
                        // Woken by Enable; after five quiet minutes it only logs and waits again.
                        if (!_receivedNewSession.WaitOne(TimeSpan.FromMinutes(5)))
                        {
                            _log.Info("Tcp disabled, still alive...");
                        }
                        _log.Debug("after _receivedNewSession.WaitOne()");
                        continue;
                    }

                    if (currentSession.NetworkState == NetworkStates.Connected)
                    {
                        // Receive until await new request, error, or timeout

                        var buffer = new byte[1024];
                        // Returns 0 on peer close, timeout, error or a shutdown request, and all
                        // of these are treated alike below.
                        var bytesReceived = Receive(socket, buffer);

                        // Handle Received Data
                        if (bytesReceived > 0)
                        {
                            List<byte> buf = buffer.Take(bytesReceived).ToList();
                            _log.InfoFormat("Received from: {0} (Length={1})", socket.RemoteEndPoint, buf.Count);
                            _log.DebugFormat("Buffer: [{0}]", buf.PrintBuffer());

                            // E.g. 3 bytes left from before plus 10 new gives handlers a 13-byte
                            // list.
                            buf.InsertRange(0, bufferData); // insert buffer from prev session

                            if (DataReceived != null)
                            {
                                var args = new DataReceivedEventArgs(currentSession, buf);
                                DataReceived(this, args);
                            }

                            // Whatever handlers leave in the list is kept for the next receive; it
                            // is cleared only on a new connection.
                            bufferData = buf;   // update with left overs
                            continue;
                        }
                        else
                        {
                            // **** reconnect client ****
                            // No more need for connected state, we will establish a new connection as requested by the client.
                            
                            ConnectionSession oldSessionForLog = currentSession;
                            // With AutoReconnect the same endpoint is tried again; otherwise the
                            // endpoint is dropped.
                            if (currentSession.AutoReconnect)
                            {
                                currentSession = new ConnectionSession(NetworkStates.Reconnecting, currentSession.EndPoint, currentSession.AutoReconnect);
                            }
                            else
                            {
                                currentSession = new ConnectionSession(NetworkStates.Disabled, null);
                            }

                            // When a request is already queued, the next pass dequeues it and
                            // announces that transition instead, so this intermediate state is not
                            // reported.
                            if (_sessionRequests.Count == 0)
                            {
                                NotifyNewSession(currentSession, oldSessionForLog);
                            }
                            else
                            {
                                _log.InfoFormat("TCP_SM: [{0}] ==> [{1}] - Not Notified, new request already queued", oldSessionForLog.ToLogString(), currentSession.ToLogString());
            
                            }
                            continue;
                        }
                    }

                    if ((currentSession.NetworkState == NetworkStates.Connecting)||(currentSession.NetworkState == NetworkStates.Reconnecting))
                    {
                        _log.InfoFormat("Start {0}", currentSession);
                        // Creates a new IPv4 socket for each attempt. Timeouts come from
                        // application settings, with a separate receive timeout when AutoReconnect
                        // is off.
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        socket.SendTimeout = Settings.Default.TcpSendTimeOut;
                        if (currentSession.AutoReconnect)
                        {
                          socket.ReceiveTimeout = Settings.Default.TcpReceiveTimeout;
                        }
                        else
                        { 
                          // Auto pairing - pairing available only until the first message received from the phone, we should restart the port approx. once more a second 
                          socket.ReceiveTimeout = Settings.Default.TcpReceiveTimeoutAutoPairing;
                        }


                        // The connect timeout is 25 seconds with AutoReconnect and 750 ms without.
                        if (ConnectAndWait(socket, currentSession.EndPoint, currentSession.AutoReconnect ?  TimeSpan.FromSeconds(25) : TimeSpan.FromMilliseconds(750)))
                        {
                            _log.Info("ConnectAndWait success");
                            ConnectionSession oldSessionForLog = currentSession;

                            // A fresh connection starts with no carry-over. The shutdown flag set
                            // by the request that led here is cleared, so the first Receive does
                            // not close the socket at once.
                            bufferData.Clear();
                            _shutdownConnection.Reset();
                            // Publishing the socket here lets Send use it.
                            _socket = socket;

                            currentSession = new ConnectionSession(NetworkStates.Connected, currentSession.EndPoint, currentSession.AutoReconnect);
                            NotifyNewSession(currentSession, oldSessionForLog);
                        }
                        else   
                        {
                           
                          // Without AutoReconnect, one failure ends in Disabled. With it, the
                          // state stays as is and the next pass tries again, paced by the 500 ms
                          // sleep in ConnectAndWait.
                          if (!currentSession.AutoReconnect)
                          {
                             _log.Info("ConnectAndWait failed, waiting for new request");
                             ConnectionSession oldSessionForLog = currentSession;
                             currentSession = new ConnectionSession(NetworkStates.Disabled, null);
                             if (_sessionRequests.Count == 0)
                             {
                                  NotifyNewSession(currentSession, oldSessionForLog);
                             }
                             else
                             {
                                 _log.InfoFormat("TCP_SM: [{0}] ==> [{1}] - Not Notified", oldSessionForLog.ToLogString(), currentSession.ToLogString());
                             }
                          }
                          else
                          {
                             _log.Debug("ConnectAndWait failed to: " + currentSession + " if no new request continue trying to connect.");
                          }
                        }
                     }
                     else
                     {
                        _log.Error("Unhandeled TcpWraper state !!!!!, this should never happend " + currentSession);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(string.Format("UnExpected exception. Session: {0}", currentSession), ex);
                    // Backs off for ReconnectInterval unless a new request arrives first, then
                    // resumes with the same session.
                    _receivedNewSession.WaitOne(Settings.Default.ReconnectInterval);
                }
            }
        }

        /// <summary>
        /// Blocks on socket.Receive in a task while this thread waits for either the data or
        /// _shutdownConnection. The result is the byte count, or 0 when the peer closed, the
        /// receive timed out or failed, or shutdown was requested.
        /// </summary>
        private int Receive(Socket socket, byte[] buffer)
        {
            var receivedData = new ManualResetEvent(false);

            // A shutdown already pending closes the socket without receiving.
            if (_shutdownConnection.WaitOne(0))
            {
                _log.Debug("_shutdownConnection has been before receive, closing socket");
                Close(socket);
                return 0;
            }

            var tsk = Task<int>.Factory.StartNew(() =>
            {
                try
                {
                    _log.Debug("Begin receive from " + socket.RemoteEndPoint);
                    int bytesReceived = socket.Receive(buffer);
                    if (bytesReceived == 0)
                    {
                        _log.Info("Received 0 bytes from: " + socket.RemoteEndPoint + " phone closed the connection");
                    }
                    receivedData.Set();
                    return bytesReceived;
                }
                catch (Exception ex)
                {
                    var sEx = ex as SocketException;
                    if (sEx != null && sEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        _log.Info("Receive TimedOut");
                    }
                    else
                    {
                        _log.Info(string.Format("Exception during Receive:"), ex);
                    }

                    // Any failure, including a timeout, also wakes the wait below, which then
                    // closes the socket.
                    _shutdownConnection.Set();
                    return 0;
                }
            });

            var handles = new WaitHandle[2] { _shutdownConnection, receivedData };
            // If both handles are signalled, WaitAny returns the lowest index, so shutdown wins.
            int index = WaitHandle.WaitAny(handles);

            if (handles[index] == _shutdownConnection)
            {
                _log.Debug("_shutdownConnection has been set after receive, closing socket");
                // Closing the socket makes a still-blocked Receive throw, so the task's catch
                // returns 0 and the Wait below finishes.
                Close(socket);
            }
            
            tsk.Wait();
            return tsk.Result;
        }

        
        
        /// <summary>
        /// Starts an asynchronous connect and waits up to timeout for it. A helper task closes the
        /// socket early if a new request arrives, which ends the connect. Returns socket.Connected,
        /// and a failure also sleeps 500 ms.
        /// </summary>
        private bool ConnectAndWait(Socket socket, IPEndPoint endPoint, TimeSpan timeout)
        {
            var result = socket.BeginConnect(endPoint, null, null);
            var socketConnectEvent = new ManualResetEvent(false);

            // The finally block releases the helper task on every path, so it does not wait out
            // the full timeout.
            try
            {
                Task.Factory.StartNew(() =>
                 {
                     _log.Debug("before _connectEvent.WaitOne()");
                     // Index 0 is a new request; index 1 is the release from the finally block.
                     int res = WaitHandle.WaitAny(new WaitHandle[] { _receivedNewSession, socketConnectEvent }, timeout);
                     if (res == WaitHandle.WaitTimeout)
                     {
                         _log.Error("ConnectAndWait - after_connectEvent.WaitOne() - timeout");
                     }
                     else if (res == 1)
                     {
                         _log.Debug("after_connectEvent.WaitOne()");
                     }
                     else
                     {
                         _log.Debug("before socket.Close(), after_connectEvent.WaitOne() = " + res);
                         socket.Close(); // -> this will cause BeginConnect to get ObjectDisposedException , and the WaitOne will return anyway due to the Timeout.
                         _log.Debug("after socket.Close()");
                     }
                 });

                _log.Debug("before result.AsyncWaitHandle.WaitOne()");
                if (!result.AsyncWaitHandle.WaitOne(timeout))
                {
                    _log.Error("Unexpected timeout");
                }
                else
                {
                    _log.Debug("after result.AsyncWaitHandle.WaitOne()");
                }
            }
            finally
            {
                // Free waitTask
                socketConnectEvent.Set();
                _log.Debug("after socketConnectEvent.Set()");
            }


            if (!socket.Connected)
            {
                _log.Debug("socket failed to Connect");
                Thread.Sleep(500);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raises ConnectionChanged synchronously on the worker thread, so slow handlers hold up
        /// the state machine.
        /// </summary>
        private void NotifyNewSession(ConnectionSession session, ConnectionSession oldSessionForLog)
        {
            _log.InfoFormat("TCP_SM: [{0}] ==> [{1}] {2}", oldSessionForLog.ToLogString(), session.ToLogString(), session.NetworkState != NetworkStates.Disabled ? "to: " + session.EndPoint : "");

            if (ConnectionChanged != null)
            {
                var args = new ConnectionChangeEventArgs(session);
                ConnectionChanged(this, args);
            }
        }

        /// <summary>
        /// Queues a request with a null endpoint, which the worker turns into the Disabled state.
        /// </summary>
        public bool Disable(bool failIfBusy = false)
        {
            return Enable(null, true, failIfBusy);
        }

        /// <summary>
        /// Queues the request and returns true; with failIfBusy it returns false instead while
        /// requests are still waiting. Setting _shutdownConnection interrupts a Receive in
        /// progress, and _receivedNewSession wakes a Disabled wait or aborts a pending connect.
        /// </summary>
        public bool Enable(IPEndPoint endPoint, bool reconnect, bool failIfBusy = false)
        {
            lock (_sessionRequestsLock)
            {
                if (failIfBusy && _sessionRequests.Count > 0)
                {
                    _log.Error("We got Disable while busy with other requests ... Ignoring this request");
                    return false;
                }

                var session = new ConnectionSession(endPoint, reconnect);
                _sessionRequests.Enqueue(session);
                _shutdownConnection.Set();
                _receivedNewSession.Set();
                _log.DebugFormat("RequestNewTcpSession - Enqueued ... " + session + ", num of request in queue = " +  _sessionRequests.Count);
                return true;
            }
        }

        /// <summary>
        /// Returns the oldest request, or null when there is none. The wake event is reset only
        /// when the last request is taken, so it stays signalled while any remain.
        /// </summary>
        private ConnectionSession GetNextSession()
        {
            lock (_sessionRequestsLock)
            {
                try
                {
                    _log.DebugFormat("GetNextSession - num of request in queue = {0}", _sessionRequests.Count);

                    if (_sessionRequests.Count > 0)
                    {
                        var ret = _sessionRequests.Dequeue();

                        if (_sessionRequests.Count == 0)
                        {
                            _log.Debug("GetNextSession No more request in queue reset event");
                            _receivedNewSession.Reset();
                        }

                        return ret;
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(string.Format("GetNextSession throw"), ex);
                }

                return null;
            }
        }

        public void Send(byte[] data)
        {
            // Safe get socket
            Socket socket = _socket;
            // The field was read once into a local, so a concurrent Close that nulls it cannot
            // affect this call between check and use.
            if (socket != null)
            {
                try
                {
                    _log.Debug(string.Format("SEND (Length={0})  [{1}] to {2}", data.Length, data.PrintBuffer(), (IPEndPoint)socket.RemoteEndPoint));
                    socket.Send(data);
                }
                catch (Exception ex)
                {
                    _log.Warn("socket.Send throw _shutdownConnection is Set", ex);
                    // A failed send makes the worker's Receive close the socket and move to
                    // Reconnecting or Disabled.
                    _shutdownConnection.Set(); // force disconnect
                }
            }
            else
            {
                // bad ... 
                _log.Warn("try to Send when socket is null");
            }
        }

        /// <summary>
        /// Clears _socket only when it is the socket being closed, so Send stops using it; every
        /// exception is swallowed.
        /// </summary>
        private void Close(Socket socket)
        {
            try
            {
                if (socket == null)
                {
                    _log.Debug("can not close - socket is null");
                    return; 
                }

                if (socket == _socket)
                {
                    _log.Info("closing _socket [_socket = null]");
                    _socket = null;
                }
                else 
                {
                    _log.Info("closing socket");
                
                }

                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
                socket.Dispose();
            }
            catch (Exception)
            { 
            
            }
        }
    }
}
