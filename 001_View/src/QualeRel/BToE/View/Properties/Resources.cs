/*
 * Supplies the tray's fixed English texts as getter properties. It loads its three icons from
 * embedded manifest resources on first use and keeps each Icon in a static field, so later reads
 * return the same object.
 */
using System.Drawing;

namespace QualeRel.BToE.View.Properties
{
    /// <summary>
    /// The tray's texts and icons (the icons are blank placeholders, embedded .ico files).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Each stays null until its matching property is first read, then holds the Icon that
        /// property returns.
        /// </summary>
        private static Icon _betterT16x16, _betterT16x16Inactive, _betterT16x16Disable;

        public static string AnotherInstanceIsRunning { get { return "BToE is already running."; } }
        public static string BToEError { get { return "BToE Error"; } }
        public static string ServiceNotResponding { get { return "The BToE service is not responding."; } }
        public static string UnexpectedError { get { return "An unexpected error occurred in BToE."; } }
        public static string ACBToE { get { return "BToE"; } }
        public static string EnableAction { get { return "Enable"; } }
        public static string DisableAction { get { return "Disable"; } }
        public static string ConnectedState { get { return "connected"; } }
        public static string DisconnectedState { get { return "disconnected"; } }
        public static string CheckNetworkConnection { get { return "Check the network connection"; } }
        public static string DisableState { get { return "disabled"; } }
        public static string About { get { return "About"; } }
        public static string EnterPairCode { get { return "Enter Pair Code"; } }
        public static string PairingHelp { get { return "Pairing Help"; } }
        public static string Configuration { get { return "Configuration"; } }
        public static string ConnectOnStartup { get { return "Connect On Startup"; } }
        public static string PhoneWeb { get { return "Phone Web"; } }
        public static string Exit { get { return "Exit"; } }
        public static string AppName { get { return "BToE"; } }

        /// <summary>
        /// A null field triggers LoadIcon and stores the result, so each icon's resource stream is
        /// read on first use and the cached Icon is returned after that.
        /// </summary>
        public static Icon BetterT16x16 { get { return _betterT16x16 ?? (_betterT16x16 = LoadIcon("BetterT16x16.ico")); } }
        public static Icon BetterT16x16_inactive_1 { get { return _betterT16x16Inactive ?? (_betterT16x16Inactive = LoadIcon("BetterT16x16_inactive_1.ico")); } }
        public static Icon BetterT16x16_disable { get { return _betterT16x16Disable ?? (_betterT16x16Disable = LoadIcon("BetterT16x16_disable.ico")); } }

        private static Icon LoadIcon(string name)
        {
            // The name must match the manifest resource name exactly; GetManifestResourceStream
            // returns null for an unknown name, and constructing an Icon from null throws.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            {
                // The Icon is created while the stream is still open; the using block closes the
                // stream once this returns.
                return new Icon(stream);
            }
        }
    }
}
