/*
 * Handle incoming control, interrupt and keepalive frames from the phone. Control and interrupt
 * payloads are republished on the dispatcher through BaseActionOnDriver. GRUU interrupts are the
 * exception: they are collected chunk by chunk into PhoneHandler.GruuPackets for the heartbeat
 * worker to resend. Keepalives get an acknowledgement whose form depends on the header version.
 */
using System;
using QualeRel.BToE.Service.Dispatcher;
using QualeRel.BToE.Service.Util;
using Unity;

namespace QualeRel.BToE.Service.Phone.Actions
{
    /// <summary>
    /// Forwards the raw payload unchanged to dispatcher subscribers of the subclass's Type.
    /// </summary>
    internal abstract class BaseActionOnDriver : BaseAction
    {
        protected abstract DispatcherEventTypes Type { get; }
        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            Phone.PublishEvent(Type, payload);
        }
    }

    internal class ControlAction : BaseActionOnDriver
    {
        protected override DispatcherEventTypes Type
        {
            get { return DispatcherEventTypes.PostControl; }
        }

        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            base.Execute(header, payload, session);
            // A control reply from the phone clears ControlDisconnected. SendControl sets that
            // event when no emulator answered, and a pending reconnect delay treats it as a
            // disconnect.
            Phone.ControlDisconnected.Reset();
        }
    }

    class HeartBeatAction
    {
    }

    class InterruptAction : BaseActionOnDriver
    {
        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            var intMessage = BToEMessage.Parse(payload);
            if (intMessage.MessageType == BToEMessage.BToEMessageType.GRUU)
            {
                _log.Info(string.Format("GRUU " + intMessage.ChunkPositionType ));
                
                // Chunks build the GRUU in arrival order. A first chunk restarts the list and
                // clears readiness, so the heartbeat worker stops sending a partial GRUU. A last
                // chunk sets readiness, which also makes the next heartbeat tick send it.
                switch (intMessage.ChunkPositionType)
                {
                    case BToEMessage.BToEMessageChunkPositionType.MIDDLE_CHUNK:
                        Phone.GruuPackets.Add(payload);
                        break;
                    case BToEMessage.BToEMessageChunkPositionType.FIRST_CHUNK:
                        Phone.IsGRUUReady = false;
                        Phone.GruuPackets.Clear();
                        Phone.GruuPackets.Add(payload);
                        break;
                    case BToEMessage.BToEMessageChunkPositionType.LAST_CHUNK:
                        Phone.GruuPackets.Add(payload);
                        Phone.IsGRUUReady = true;
                        _log.Info(string.Format("New GRUU: {0}", Phone.GruuStr));
                        break;
                    case BToEMessage.BToEMessageChunkPositionType.FIRST_AND_LAST_CHUNK:
                        Phone.IsGRUUReady = false;
                        Phone.GruuPackets.Clear();
                        Phone.GruuPackets.Add(payload);
                        Phone.IsGRUUReady = true;
                        _log.Info(string.Format("New GRUU: {0}", Phone.GruuStr));
                        break;
                    default: break;

                }
                // GRUU messages are consumed here and never reach the dispatcher.
                return;
            }

            base.Execute(header, payload, session);
        }

        protected override DispatcherEventTypes Type
        {
            get { return DispatcherEventTypes.PostInterrupt; }
        }
    }

    class KeepaliveAction : BaseAction
    {
        public override void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session)
        {
            // Unknown versions are only logged and get no reply. Version 1 replies with Failed
            // status while the heartbeat emulator is in NoHb.
            switch (header.Version)
            {
                case 0: //Lync 1.0
                    Phone.SendAck(header);
                    break;
                case 1: //Lync 1.1
                    Phone.SendAckWithState(header);
                    break;

                default:
                    _log.ErrorFormat("KeepaliveAction Incorrect version for current command: version = {0}", header.Version);
                    break;
            }
        }
    }
}
