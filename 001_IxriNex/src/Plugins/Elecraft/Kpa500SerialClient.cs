using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Kpa500Client over a serial port (8 data bits, no parity, one stop bit).
    /// </summary>
    public class Kpa500SerialClient : Kpa500Client
    {
        private string portName = string.Empty;
        private int baudRate;

        public Kpa500SerialClient(CancellationToken appExitToken) : base(appExitToken)
        {
        }

        /// <summary>
        /// Takes effect at the next connection attempt.
        /// </summary>
        public void Configure(string portName, int baudRate)
        {
            this.portName = portName;
            this.baudRate = baudRate;
        }

        /// <summary>
        /// A port that is missing or in use throws here, and the link retries.
        /// </summary>
        protected override Task<Stream> OpenAsync(CancellationToken token)
        {
            var serialPort = new SerialPort(portName, baudRate);
            serialPort.Open();
            return Task.FromResult(serialPort.BaseStream);
        }
    }
}
