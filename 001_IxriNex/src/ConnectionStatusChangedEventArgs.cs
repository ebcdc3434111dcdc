using System;
using IxriNex.AMP;

namespace IxriNex
{

    /// <summary>
    /// Event arguments for connection status changes.
    /// </summary>
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the new connection status.
        /// </summary>
        private readonly ConnectionStatus _status;
        /// <summary>
        /// The property names are lower camel case, so callers must use connectionStatus and
        /// sourceOfStatusData exactly as written.
        /// </summary>
        public ConnectionStatus connectionStatus => _status;

        private readonly SourceOfStatusData _sourceOfStatusData;
        public SourceOfStatusData sourceOfStatusData => _sourceOfStatusData;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionStatusChangedEventArgs"/> class.
        /// </summary>
        /// <param name="status">The new connection status.</param>
        public ConnectionStatusChangedEventArgs(ConnectionStatus status, SourceOfStatusData sourceOfStatusData)
        {
            _status = status;
            _sourceOfStatusData = sourceOfStatusData;
        }
    }
}
