using System.Configuration;

namespace QualeRel.BToE.View.Properties
{
    /// <summary>
    /// The tray's watchdog settings (app.config): restart past MemoryLimitRatio times the start-up
    /// memory, polled every MemMeasurePollInterval ms; OperationTimeout (ms) for a service call.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int MemoryLimitRatio
        {
            get { return (int)this["MemoryLimitRatio"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("60000")]
        public int MemMeasurePollInterval
        {
            get { return (int)this["MemMeasurePollInterval"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("10000")]
        public int OperationTimeout
        {
            get { return (int)this["OperationTimeout"]; }
        }
    }
}
