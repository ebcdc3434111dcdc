/*
 * Holds one meter's settings and its registration state with the interlock mechanism in plain
 * mutable fields, plus timestamps for the registration command and its acknowledgement. The three
 * status flags at the end read only SequenceKey and MeterNumber, so callers change a meter's state
 * by setting those two values.
 */
using System;

namespace IxriNex.Interlock
{
    public sealed class MeterDefinition
    {
        private string _meterAlias = string.Empty;
        private string _interlockAlias = string.Empty;
        private int _sequenceKey;
        private int _meterNumber;
        private string _meterName = string.Empty;
        private string _meterType = string.Empty;
        /// <summary>
        /// Nothing checks that MinValue stays at or below MaxValue.
        /// </summary>
        private double _minValue;
        private double _maxValue;
        private string _units = string.Empty;

        public string MeterAlias
        {
            get => _meterAlias;
            set => _meterAlias = value;
        }

        /// <summary>
        /// 本体インターロック機構独自の表計別名。
        /// </summary>
        public string InterlockAlias
        {
            get => _interlockAlias;
            set => _interlockAlias = value;
        }

        /// <summary>
        /// 表計登録時の通し番号。表計番号未確定時はこの値だけを持つ。
        /// </summary>
        public int SequenceKey
        {
            get => _sequenceKey;
            set => _sequenceKey = value;
        }

        /// <summary>
        /// インターロック機構側の表計番号。未登録時は 0。
        /// </summary>
        public int MeterNumber
        {
            get => _meterNumber;
            set => _meterNumber = value;
        }

        public string MeterName
        {
            get => _meterName;
            set => _meterName = value;
        }

        public string MeterType
        {
            get => _meterType;
            set => _meterType = value;
        }

        public double MinValue
        {
            get => _minValue;
            set => _minValue = value;
        }

        public double MaxValue
        {
            get => _maxValue;
            set => _maxValue = value;
        }

        public string Units
        {
            get => _units;
            set => _units = value;
        }

        /// <summary>
        /// 登録コマンドを送信した時刻。
        /// </summary>
        public DateTime? CommandSentAt { get; set; }

        /// <summary>
        /// インターロック機構から登録コマンドの受付応答を受信した時刻。
        /// </summary>
        public DateTime? ResponseReceivedAt { get; set; }

        /// <summary>
        /// True only while a sequence key exists and no meter number has been assigned; for example
        /// SequenceKey 5 with MeterNumber 0 gives true.
        /// </summary>
        public bool IsRegistrationPending => SequenceKey > 0 && MeterNumber == 0;

        /// <summary>
        /// SequenceKey is ignored here, so SequenceKey 5 with MeterNumber 3 counts as registered
        /// and not pending.
        /// </summary>
        public bool IsRegistered => MeterNumber > 0;

        /// <summary>
        /// With a negative SequenceKey or MeterNumber, all three flags are false.
        /// </summary>
        public bool IsUnregistered => SequenceKey == 0 && MeterNumber == 0;
    }
}
