/*
 * Runs the BToE service as a Windows service. Main configures log4net and hands control to the
 * service control manager. OnStart hosts one BToEService instance over WCF, and OnStop closes that
 * host before disposing the dispatcher.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using log4net;
using QualeRel.BToE.Service.Util;

namespace QualeRel.BToE.Service
{
    /// <summary>
    /// The service host: opens the WCF endpoint (app.config) on the BToEService instance.
    /// </summary>
    public class BToEWindowsService : ServiceBase
    {
        private static ILog _log = LogUtil.GetLogger("service");
        private BToEService _service;
        private ServiceHost _host;

        public BToEWindowsService()
        {
            ServiceName = "QualeRelBToEService";
        }

        protected override void OnStart(string[] args)
        {
            _log.Info("OnStart");
            try
            {
                _service = new BToEService();
                // ServiceHost is given the object itself, which the Single instance context mode
                // on BToEService permits.
                _host = new ServiceHost(_service);
                _host.Open();
                _log.Info("Service endpoint open");
            }
            catch (Exception ex)
            {
                _log.Fatal("OnStart failed", ex);
                // Rethrowing makes the service start fail after the error is logged.
                throw;
            }
        }

        protected override void OnStop()
        {
            _log.Info("OnStop");
            if (_host != null)
            {
                // The host is closed first so that no new calls arrive while the dispatcher is
                // being disposed.
                _host.Close();
            }
            if (_service != null)
            {
                _service.Dispatcher.Dispose();
            }
        }

        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            ServiceBase.Run(new BToEWindowsService());
        }
    }
}
