/*
 * Links the phone side and the driver side. It owns one PhoneHandler and one DriverHandler. It
 * routes each event that they or the service publish to the handler method marked for that event
 * type. Routing happens in PublishEvent, which runs only while the phone is paired and the driver
 * is enabled, and marks the event canceled otherwise. Pairing changes from the phone drive the
 * driver's connect and disconnect calls and are passed on to IsReadyChanged subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using QualeRel.BToE.Service.Driver;
using QualeRel.BToE.Service.Phone;
using QualeRel.BToE.Service.Util;
using log4net;

namespace QualeRel.BToE.Service.Dispatcher
{
    public class PhoneDriverDispatcher : IDisposable
    {
        #region properties

        public PhoneHandler Phone { get; private set; }
        public DriverHandler Driver { get; private set; }

        #endregion

        public PhoneDriverDispatcher(BToEService service)
        {
            _log.Info("Welcome");
            Phone = new PhoneHandler();
            Driver = new DriverHandler();
            
            Phone.IsPairedChanged += Phone_IsPairedChanged;
            Driver.IsDeviceStateChanged += Driver_StateChanged;
            
            RegisterHandler(Phone);
            RegisterHandler(Driver);
            RegisterHandler(service);
        }

        /// <summary>
        /// Hooks the handler's EventPublished to PublishEvent, then scans its public methods for a
        /// DispatcherSubscribe attribute. Each match maps the attribute's event type to a call of
        /// that method with the packet. The dictionary indexer overwrites, so a later registration
        /// for the same type replaces an earlier one. The service, registered last, therefore wins
        /// any clash.
        /// </summary>
        private void RegisterHandler(BaseHandler handler)
        {
            handler.EventPublished += PublishEvent;
            var methods = handler.GetType().GetMethods();

            for (int index = 0; index < methods.Length; index++)
            {
                var method = methods[index];
                var sub = method.GetCustomAttributes(true).OfType<DispatcherSubscribe>().FirstOrDefault();
                if (sub != null)
                {
                    _events[sub.Type] = b => method.Invoke(handler, new object[] {b});
                }
            }
        }

        /// <summary>
        /// On Paired, the driver connects using the phone's DeviceInfo. For any other state it
        /// disconnects only when IsPairedChanged is true. The same arguments are then forwarded
        /// unchanged to IsReadyChanged.
        /// </summary>
        void Phone_IsPairedChanged(object sender, PairingChangeEventArgs e)
        {
            if (e.PairingState == PairingStates.Paired)
            {
                _log.Info("Phone_IsPairedChanged: True - Driver connect phone");
                Driver.ConnectPhone(Phone.DeviceInfo);
            }
            else if (e.IsPairedChanged)
            {
                _log.Info("Phone_IsPairedChanged: True - Driver disconnect phone");
                Driver.Disconnect();
            }
            else
            {
                _log.Info("Phone_IsPairedChanged: False");
            }

            if (IsReadyChanged != null)
            {
                IsReadyChanged(this, e);
            }
        }

        public event EventHandler<PairingChangeEventArgs> IsReadyChanged;

        void Driver_StateChanged(object sender, EventArgs e)
        {

        }

        private ManualResetEvent _startupEvent = new ManualResetEvent(false);
        private ManualResetEvent _anyControl = new ManualResetEvent(false);
        private Dictionary<DispatcherEventTypes, Action<byte[]>> _events = new Dictionary<DispatcherEventTypes, Action<byte[]>>();
        private static ILog _log = LogUtil.GetLogger("dispatcherlog");

        public void PublishEvent(object sender, DispatcherEventArgs ev)
        {
            // The registered action runs synchronously on the publisher's thread. A type with no
            // registered method makes the dictionary lookup throw KeyNotFoundException back to the
            // publisher. Setting Canceled here is what BaseHandler.PublishEvent turns into its
            // return value.
            if (Phone.IsPaired && Driver.IsEnabled)
            {
                ev.Canceled = false;
                _events[ev.Type](ev.Packet);

                if (ev.Type == DispatcherEventTypes.SendControl)
                {
                    _anyControl.Set();
                }
            }
            else
            {
                ev.Canceled = true;
                _log.Warn(string.Format("Event type = {0} canceled, Phone.IsPaired = {1}, Driver.IsReady = {2}", ev.Type, Phone.IsPaired, Driver.IsEnabled));
            }
        }

        /// <summary>
        /// Disposes the phone before the driver; the driver's Dispose shuts the native library
        /// down.
        /// </summary>
        public void Dispose()
        {
            if (Phone != null)
            {
                Phone.Dispose();
            }
            if (Driver != null)
            {
                Driver.Dispose();
            }
        }
    }
}
