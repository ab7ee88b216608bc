/*
 * Arguments that carry a packet from a handler to the dispatcher. Type and Packet are fixed when
 * the object is built. Canceled starts false, and the dispatcher sets it to refuse the event.
 */
using System;

namespace QualeRel.BToE.Service.Dispatcher
{
    public class DispatcherEventArgs : EventArgs
    {
        public DispatcherEventTypes Type { get; private set; }
        public byte[] Packet { get; private set; }
        public bool Canceled { get; set; }
        public DispatcherEventArgs(DispatcherEventTypes type, byte[] packet)
        {
            Type = type;
            Packet = packet;
            Canceled = false;
        }
    }

    public enum DispatcherEventTypes
    {
        PostControl,
        PostInterrupt,
        SendControl,
        SendPcAudioControl,
        PostPcAudioControl
    }
}
