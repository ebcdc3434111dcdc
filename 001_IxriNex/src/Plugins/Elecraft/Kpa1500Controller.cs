using IxriNex.Plugins.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// The KPA1500's TCP link: the KPA500's TCP client under the names Kpa1500Plugin uses.
    /// </summary>
    public class Kpa1500Controller : Kpa500TcpClient
    {
        public Kpa1500Controller(CancellationToken appExitToken) : base(appExitToken)
        {
        }

        public PluginConnectionState ConnectionState => State;

        /// <summary>
        /// Subscribing here adds the handler to the base ResponseReceived event.
        /// </summary>
        public event Action<string>? DataReceived
        {
            add => ResponseReceived += value;
            remove => ResponseReceived -= value;
        }

        public Task ConnectAsync(string host, int port)
        {
            // Configure runs first, so the connect uses the host and port just given.
            Configure(host, port);
            return ConnectAsync();
        }

        public bool SendCommand(string command) => Send(command);
    }
}
