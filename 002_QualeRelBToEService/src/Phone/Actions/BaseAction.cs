/*
 * Base for handlers of incoming phone frames: subclasses get the shared PhoneHandler injected by
 * Unity and implement Execute, which runs only after IsValidHeader accepts the frame.
 */
using QualeRel.BToE.Service.Dispatcher;
using QualeRel.BToE.Service.Util;
using log4net;
using Unity;

namespace QualeRel.BToE.Service.Phone.Actions
{
    public abstract class BaseAction
    {
        protected static ILog _log = LogUtil.GetLogger("phoneLog");

        [Unity.Dependency()]
        public PhoneHandler Phone { get; set; }
        public abstract void Execute(ACIPPHeader header, byte[] payload, ConnectionSession session);

        /// <summary>
        /// A frame not marked phone-to-PC is rejected, and _tcp_DataReceived then drops one byte
        /// and resyncs.
        /// </summary>
        internal virtual bool IsValidHeader(ACIPPHeader h)
        {
            if (h.Direction != ACIPPHeaderDirection.DIR_PHONE_TO_PC)
            {
                _log.Error(string.Format("Unexepted Direction 0x{0:X}", h.Direction));
                return false;
            }

            return true;
        }

    }
}
