/*
 * Reads the service's timing settings through ApplicationSettingsBase, falling back to the
 * attribute defaults when app.config has no entry. It keeps the pair code and TCP port as
 * user-scope values that code can change and Save. Every caller shares the one synchronized
 * instance, Default.
 */
using System.Configuration;

namespace QualeRel.BToE.Service.Properties
{
    /// <summary>
    /// The service's settings (app.config). Times are in milliseconds unless the name says Sec.
    /// PairCode and TcpPort are user scope: what the service remembers between starts.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that several threads can read and write settings
        /// through it at once.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int FirstHbTimeout
        {
            // 5000 ms by default, half the 10000 ms of SecondHbTimeout.
            get { return (int)this["FirstHbTimeout"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("10000")]
        public int SecondHbTimeout
        {
            get { return (int)this["SecondHbTimeout"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int HbIntervalSec
        {
            // In seconds, so the default 5 is 5000 ms, unlike the millisecond timeouts around it.
            get { return (int)this["HbIntervalSec"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("60")]
        public int GruuIntervalSec
        {
            get { return (int)this["GruuIntervalSec"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("30000")]
        public int TcpReconnectTimeout
        {
            get { return (int)this["TcpReconnectTimeout"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int TcpSendTimeOut
        {
            get { return (int)this["TcpSendTimeOut"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("30000")]
        public int TcpReceiveTimeout
        {
            get { return (int)this["TcpReceiveTimeout"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("1000")]
        public int TcpReceiveTimeoutAutoPairing
        {
            get { return (int)this["TcpReceiveTimeoutAutoPairing"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int ReconnectInterval
        {
            get { return (int)this["ReconnectInterval"]; }
        }

        /// <summary>
        /// Empty by default; BToEService treats an empty code as none when enabling.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PairCode
        {
            get { return (string)this["PairCode"]; }
            set { this["PairCode"] = value; }
        }

        /// <summary>
        /// Defaults to 24800. A change is written to disk only by Save, which BToEService calls
        /// right after setting it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("24800")]
        public int TcpPort
        {
            get { return (int)this["TcpPort"]; }
            set { this["TcpPort"] = value; }
        }
    }
}
