using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Kpa500Client over TCP: the device, or a serial-to-network adapter in front of it, at a host and
    /// port.
    /// </summary>
    public class Kpa500TcpClient : Kpa500Client
    {
        private string host = string.Empty;
        private int port;

        public Kpa500TcpClient(CancellationToken appExitToken) : base(appExitToken)
        {
        }

        /// <summary>
        /// Takes effect at the next connection attempt.
        /// </summary>
        public void Configure(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        protected override async Task<Stream> OpenAsync(CancellationToken token)
        {
            var tcpClient = new TcpClient();
            try
            {
                await tcpClient.ConnectAsync(host, port, token);
                // The stream owns the socket, so closing the stream closes the connection.
                return tcpClient.GetStream();
            }
            catch
            {
                tcpClient.Dispose();
                throw;
            }
        }
    }
}
