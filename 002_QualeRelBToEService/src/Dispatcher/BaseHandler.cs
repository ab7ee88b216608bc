/*
 * Base for components that publish packets through the dispatcher. PublishEvent wraps the type and
 * packet in DispatcherEventArgs and raises EventPublished synchronously. It then reads Canceled
 * back. It returns true only when a subscriber ran and the event was not canceled. With no
 * subscriber, or a cancel, it logs an error and returns false.
 */
using System;
using QualeRel.BToE.Service.Util;
using log4net;

namespace QualeRel.BToE.Service.Dispatcher
{
    public class BaseHandler
    {
        #region events

        public event EventHandler<DispatcherEventArgs> EventPublished;

        #endregion

        private static ILog _log = LogUtil.GetLogger("dispatcherlog");

        public bool PublishEvent(DispatcherEventTypes type, byte[] packet)
        {
            if (EventPublished != null)
            {
                DispatcherEventArgs args = new DispatcherEventArgs(type, packet);
                EventPublished(this, args);
                if (args.Canceled)
                {
                    _log.Error(string.Format("Can not publish event {0}", type));
                    return false;
                }
                return true;
            }

            _log.Error(string.Format("There are no subscriptions to publish the event  {0}", type));
            return false;
        }
    }
}
