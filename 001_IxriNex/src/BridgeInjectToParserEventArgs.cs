using System;
using IxriNex.Controllers;

namespace IxriNex
{
    /// <summary>
    /// Event arguments for injecting administrative responses into the parser.
    /// Used by bridge components to send complete messages that should NOT be
    /// broadcast to clients (internal communication only).
    /// </summary>
    public class BridgeInjectToParserEventArgs : EventArgs
    {
        /// <summary>
        /// Readonly and set only in the constructor, so the injected data cannot be replaced after
        /// the event is raised.
        /// </summary>
        private readonly BridgeInjectData _injectData;

        /// <summary>
        /// The data being injected for processing.
        /// </summary>
        public BridgeInjectData InjectData => _injectData;

        /// <summary>
        /// Creates event arguments for injected administrative data.
        /// </summary>
        /// <param name="injectData">The data to inject to parser.</param>
        public BridgeInjectToParserEventArgs(BridgeInjectData injectData)
        {
            _injectData = injectData;
        }
    }
}
