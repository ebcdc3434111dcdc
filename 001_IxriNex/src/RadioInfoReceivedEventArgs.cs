namespace IxriNex
{
    /// <summary>
    /// Event arguments for the radio info received event.
    /// Contains the serial, nickname, and callsign of the connected radio.
    /// </summary>
    public class RadioInfoReceivedEventArgs : EventArgs
    {
        private readonly string _serial;
        public string Serial => _serial;

        private readonly string _nickname;
        public string Nickname => _nickname;

        private readonly string _callsign;
        public string Callsign => _callsign;

        /// <summary>
        /// No null checks are made here; any of the three strings may arrive as null from the
        /// caller.
        /// </summary>
        public RadioInfoReceivedEventArgs(string serial, string nickname, string callsign)
        {
            _serial = serial;
            _nickname = nickname;
            _callsign = callsign;
        }
    }
}
