namespace IxriNex.Common
{
    /// <summary>
    /// Represents a radio discovered from the discovery protocol
    /// </summary>
    public class RadioHeardItem
    {
        public string Serial { get; set; }
        public string Nickname { get; set; }
        public string Callsign { get; set; }

        public RadioHeardItem()
        {
        }

        public RadioHeardItem(string serial, string nickname, string callsign)
        {
            this.Serial = serial;
            this.Nickname = nickname;
            this.Callsign = callsign;
        }

        /// <summary>
        /// Creates a RadioHeardItem from a RadioDiscoveryPacket
        /// </summary>
        public static RadioHeardItem FromRadioDiscoveryPacket(RadioDiscoveryPacket packet)
        {
            // Missing fields become empty strings, never null. The packet itself must not be null.
            return new RadioHeardItem(
                packet.Serial ?? string.Empty,
                packet.Nickname ?? string.Empty,
                packet.Callsign ?? string.Empty
            );
        }
    }
}
