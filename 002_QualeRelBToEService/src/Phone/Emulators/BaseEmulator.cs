/*
 * Common behaviour for emulators that answer control payloads locally instead of forwarding them
 * to the phone. Execute sends back only the 8-byte USB header, with bytes 6 and 7 cleared, as a
 * PostControl event after a 30 ms pause.
 */
using System.Linq;
using System.Threading;
using QualeRel.BToE.Service.Util;
using log4net;
using Unity;

namespace QualeRel.BToE.Service.Phone.Emulators
{
    public abstract class BaseEmulator : IEmulator 
    {
        protected static ILog _log = LogUtil.GetLogger("phoneLog");

        [Unity.Dependency()]
        public PhoneHandler Phone { get; set; }
        public abstract bool CanExecute(byte[] payload);

        public virtual void Abort()
        {
            _log.Info(string.Format("Abort " + this.GetType().Name));
        }

        /// <summary>
        /// Requires at least 8 payload bytes; otherwise writing bytes 6 and 7 throws.
        /// </summary>
        public virtual void Execute(byte[] payload)
        {
            _log.Info(string.Format("Set callback response " + this.GetType().Name));
            //Send Response
            var bufPayload = payload.Take(8).ToArray();
            bufPayload[6] = 0;
            bufPayload[7] = 0;
            Thread.Sleep(30);
            Phone.PublishEvent(Dispatcher.DispatcherEventTypes.PostControl, bufPayload);
        }

        public virtual void Reconnect()
        {
            _log.Info(string.Format("Reconnect " + this.GetType().Name));
        }
    }
}
