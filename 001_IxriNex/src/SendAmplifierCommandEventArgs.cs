/*
 * Wraps one amplifier command so an event can pass it to handlers; the value is fixed at
 * construction.
 */
using System;
using IxriNex.AMP;

namespace IxriNex
{
    public class SendAmplifierCommandEventArgs : EventArgs
    {
        private readonly AmpCommand _command;
        public AmpCommand Command => _command;

        public SendAmplifierCommandEventArgs(AmpCommand command)
        {
            _command = command;
        }
    }
}
