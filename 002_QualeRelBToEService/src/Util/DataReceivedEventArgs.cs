using System;
using System.Collections.Generic;

namespace QualeRel.BToE.Service.Util
{
    /// <summary>
    /// Works on the receive buffer itself: what a handler does not Remove stays in it for the next
    /// receive.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        private readonly List<byte> _buffer;

        public DataReceivedEventArgs(ConnectionSession session, List<byte> buffer)
        {
            Session = session;
            _buffer = buffer;
        }

        public ConnectionSession Session { get; private set; }

        public int Length
        {
            get { return _buffer.Count; }
        }

        public byte[] Peek(int offset, int count)
        {
            return _buffer.GetRange(offset, count).ToArray();
        }

        public void Remove(int count)
        {
            _buffer.RemoveRange(0, Math.Min(count, _buffer.Count));
        }
    }
}
