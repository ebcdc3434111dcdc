using System;
using System.Net.Sockets;

namespace IxriNex
{
    /// <summary>
    /// Event arguments for data received from an EMU amplifier connection.
    /// </summary>
    public class EmuAmpDataReceivedEventArgs : EventArgs
    {
        private readonly string _receivedData;
        public string ReceivedData => _receivedData;
        
        private readonly TcpClient _sourceClient;
        public TcpClient SourceClient => _sourceClient;

        /// <summary>
        /// The TcpClient is the connection the text came from, so a handler can reply on that same
        /// client.
        /// </summary>
        public EmuAmpDataReceivedEventArgs(string data, TcpClient client)
        {
            _receivedData = data;
            _sourceClient = client;
        }
    }
}
