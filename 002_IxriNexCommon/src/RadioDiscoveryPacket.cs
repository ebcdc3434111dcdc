using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriNex.Common
{

    /// <summary>
    /// Packet format:
    /// V{version} discover {app} [fields...]
    /// Fields are key=value format
    /// Required fields: ip, port, serial
    /// Optional fields: nickname (default uses IP)
    /// 
    /// Example:
    /// V0.4.5.0 discover Thetis ip=192.168.1.108 port=50000 serial=SN-123
    /// V0.4.5.0 discover Thetis ip=192.168.1.108 port=50000 serial=SN-123 nickname=MyRadio
    /// </summary>

    ///   Packet fields:
    ///   
    ///   For RadioDiscoveryPacket:
    ///   
    ///   ip
    ///   port
    ///   serial
    ///   nickname (optional)
    ///   V{version} (phrase) (phrase) (fields separated by space, key=value pairs)
    ///   eg V1.1.0.0 get_devices ip=192.168.1.108 port=50000 serial=SN-123 nickname=MyRadio
    ///   ixrinex discovery multicast at 239.255.0.25, port 5000   
    ///   Thetis multicast at 239.255.0.25, port 9025
    public class RadioDiscoveryPacket
    {   
        
        /// <summary>
        /// Keys are case-sensitive as received. A repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        public string IP
        {
            get { return Fields.ContainsKey("ip") ? Fields["ip"] : null; }
        }

        public int Port
        {
            get
            {
                // A missing or non-numeric port yields 0.
                return Fields.ContainsKey("port") && int.TryParse(Fields["port"], out int val)
                    ? val
                    : 0;
            }
        }

        public string Serial
        {
            get { return Fields.ContainsKey("serial") ? Fields["serial"] : null; }
        }

        public string Nickname
        {
            get { return Fields.ContainsKey("nickname") ? Fields["nickname"] : null; }
        }
        public string Callsign
        {
            get { return Fields.ContainsKey("callsign") ? Fields["callsign"] : null; }
        }
        public RadioDiscoveryPacket()
        {
            Fields = new Dictionary<string, string>();
        }

        /// <summary>
        /// A null payload throws.
        /// </summary>
        public static RadioDiscoveryPacket Parse(string payload)
        {
            var packet = new RadioDiscoveryPacket();

            // payload is after "<version> "
            var tokens = payload.Split([' '], System.StringSplitOptions.None);

            // A payload without a space returns null.
            if (tokens.Length < 2)
                return null;

            // Skip <version> token
            try
            {
                tokens = tokens.Skip(1).ToArray();
            }
            catch (Exception) { }

            // Parse key=value pairs
            foreach (string token in tokens)
            {
                // Only the first '=' splits, so "nickname=a=b" stores "a=b". Words without '=',
                // such as "discover", are ignored. Values cannot contain spaces.
                var split = token.Split(['='], 2);
                if (split.Length == 2)
                {
                    packet.Fields[split[0]] = split[1];
                }
            }

            return packet;
        }

    }
}
