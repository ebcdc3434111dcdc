using System;
using IxriNex.Common.Utilities;

namespace IxriNex
{
    /// <summary>
    /// Event arguments for radio transmit mode change notifications.
    /// Provides the standardized transmit mode from TCI mode commands for display purposes.
    /// </summary>
    public class RadioTXModeChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The new transmit mode as a standardized string (e.g., "CW-L", "USB", "FM").
        /// </summary>
        private readonly string _radioTransmitMode;
        public string RadioTransmitMode => _radioTransmitMode;

        /// <summary>
        /// The mode is passed through unchanged, with no normalization here, so the sender must
        /// supply the standardized form such as "USB".
        /// </summary>
        public RadioTXModeChangeEventArgs(string radioTransmitMode)
        {
            _radioTransmitMode = radioTransmitMode;
        }
    }
}
