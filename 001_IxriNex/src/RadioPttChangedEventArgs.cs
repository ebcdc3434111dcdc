namespace IxriNex
{
    /// <summary>
    /// Event arguments for radio PTT state changes.
    /// </summary>
    public class RadioPttChangedEventArgs : EventArgs
    {
        private readonly bool _isPtt;
        public bool IsPtt => _isPtt;

        /// <summary>
        /// True means push-to-talk is now active.
        /// </summary>
        public RadioPttChangedEventArgs(bool isPtt)
        {
            _isPtt = isPtt;
        }
    }
}
