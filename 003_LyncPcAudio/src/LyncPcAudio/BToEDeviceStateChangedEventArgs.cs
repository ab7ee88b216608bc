using System;

namespace LyncPcAudio
{
    /// <summary>
    /// Event args for the BToE star/stop status.
    /// </summary>
    public class BToEDeviceStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are set only in the constructor, so an instance never changes after it is
        /// raised.
        /// </summary>
        private bool _isConnected;

        private string _deviceName;

        /// <summary>
        /// Gets a value indicating whether [is star status].
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// The constructor does not check deviceName, so handlers must allow null here.
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BToEDeviceStateChangedEventArgs" /> class.
        /// </summary>
        /// <param name="isConnected">if set to <c>true</c> [is star status].</param>
        public BToEDeviceStateChangedEventArgs(bool isConnected, string deviceName)
        {
            _isConnected = isConnected;
            _deviceName = deviceName;
        }
    }
}
