using System;
using IxriNex.AMP;

namespace IxriNex
{
    /// <summary>
    /// Event arguments for interlock-related TCI commands.
    /// Allows bridge components to send commands directly to specific TciConnection instances
    /// without going through the broadcast event system.
    /// </summary>
    public class BridgeSendInterlockStateToRadioViaServerEventArgs : EventArgs
    {
        /// <summary>
        /// The desired amplifier operate state to communicate.
        /// </summary>
        private readonly AmpOperateState _ampOperateState;
        /// <summary>
        /// The property is spelled Ampoperatestate, and Whoami below also differs in case from its
        /// parameter, so callers must use these exact names.
        /// </summary>
        public AmpOperateState Ampoperatestate => _ampOperateState;

        /// <summary>
        /// The target connection serial - determines which TciConnection receives the command.
        /// Bridge components use this to direct commands to the correct client.
        /// </summary>
        private readonly WhoAmI _whoami;
        public WhoAmI Whoami => _whoami;

        /// <summary>
        /// Creates event arguments for interlock-related command processing.
        /// </summary>
        /// <param name="ampOperateState">Desired amplifier operate state to communicate to TCI client.</param>
        /// <param name="whoAmI">Target connection serial (determines which TciConnection receives the command).</param>
        public BridgeSendInterlockStateToRadioViaServerEventArgs(AmpOperateState ampOperateState, WhoAmI whoAmI)
        {
            _ampOperateState = ampOperateState;
            _whoami = whoAmI;
        }
    }
}
