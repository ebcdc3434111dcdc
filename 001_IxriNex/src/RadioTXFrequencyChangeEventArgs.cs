using System;

namespace IxriNex
{
    /// <summary>
    /// Event arguments for radio TX frequency change notifications.
    /// Provides the transmit frequency from Radio TX Interlock status for monitoring and display.
    /// </summary>
    public class RadioTXFrequencyChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The new transmit frequency in Hertz from Radio TX Interlock.
        /// </summary>
        private readonly int _radioTransmitFrequencyHz;
        /// <summary>
        /// An int holds Hz values up to about 2.1 GHz; for example, 14,074,000 Hz is 14.074 MHz.
        /// </summary>
        public int RadioTransmitFrequencyHz => _radioTransmitFrequencyHz;

        public RadioTXFrequencyChangeEventArgs(int radioTransmitFrequencyHz)
        {
            _radioTransmitFrequencyHz = radioTransmitFrequencyHz;
        }
    }
}
