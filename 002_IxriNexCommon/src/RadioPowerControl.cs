using System.Text.Json;
using System;
namespace IxriNex.Common
{
    /// <summary>
    /// Manages power settings for each amateur radio band (160m-6m).
    /// Stores power values in watts for each of the 11 bands.
    /// </summary>
    public class RadioPowerControl
    {
        // Band constants
        private const int BAND_COUNT = 11;

        // Power values in watts for each band (index 0-10)
        private short[] _bandPowerValues;
        /// <summary>
        /// Any setter call marks the control dirty, even one that writes the same value.
        /// </summary>
        private bool _isdirty = false; //default initial state

        public RadioPowerControl()
        {
            // Each of the 11 bands starts at Settings.MaxPowerInOperateMode.
            _bandPowerValues = new short[BAND_COUNT];
            // Initialize all bands with the operate-mode maximum power
            for (int i = 0; i < BAND_COUNT; i++)
                _bandPowerValues[i] = Settings.MaxPowerInOperateMode;
        }

        /// <summary>
        /// Gets or sets the power value (in watts) for the specified band index (0-10).
        /// 0=160m, 1=80m, 2=60m, 3=40m, 4=30m, 5=20m, 6=17m, 7=15m, 8=12m, 9=10m, 10=6m
        /// </summary>
        public short this[int bandNumber]
        {
            get
            {
                // Valid indexes are 0 through 10. Anything else throws instead of being clamped.
                if (bandNumber < 0 || bandNumber >= BAND_COUNT)
                    throw new ArgumentOutOfRangeException(nameof(bandNumber), $"Band number must be between 0 and {BAND_COUNT - 1}. Got: {bandNumber}");

                return _bandPowerValues[bandNumber];
            }
            set
            {
                if (bandNumber < 0 || bandNumber >= BAND_COUNT)
                    throw new ArgumentOutOfRangeException(nameof(bandNumber), $"Band number must be between 0 and {BAND_COUNT - 1}. Got: {bandNumber}");

                // Clamp to valid range (0 to unlimited, but practical max is ~1000W for amateur radio)
                var clampedValue = value < 0 ? (short)0 : value;
                _bandPowerValues[bandNumber] = clampedValue;
                _isdirty = true;
            }
        }

        /// <summary>
        /// Gets the power value for a specific band.
        /// </summary>
        public short GetBandPower(int bandNumber)
        {
            if (bandNumber < 0 || bandNumber >= BAND_COUNT)
                throw new ArgumentOutOfRangeException(nameof(bandNumber), $"Band number must be between 0 and {BAND_COUNT - 1}. Got: {bandNumber}");

            return _bandPowerValues[bandNumber];
        }

        /// <summary>
        /// Sets the power value for a specific band.
        /// </summary>
        public void SetBandPower(int bandNumber, short powerWatts)
        {
            if (bandNumber < 0 || bandNumber >= BAND_COUNT)
                throw new ArgumentOutOfRangeException(nameof(bandNumber), $"Band number must be between 0 and {BAND_COUNT - 1}. Got: {bandNumber}");

            // Clamp to valid range
            var clampedValue = powerWatts < 0 ? (short)0 : powerWatts;
            _bandPowerValues[bandNumber] = clampedValue;
            _isdirty = true;
        }

        /// <summary>
        /// Serializes the power control settings to JSON string.
        /// </summary>
        private string ToJson()
        {
            var options = new JsonSerializerOptions { WriteIndented = false };
            // This produces a flat array of 11 numbers, e.g. [100,100,...,100], with index order
            // matching the band order.
            return JsonSerializer.Serialize(_bandPowerValues, options);
        }

        /// <summary>
        /// Deserializes power control settings from JSON string.
        /// </summary>
        private void FromJson(string json)
        {
            // Empty, malformed or wrong-length data resets every band to the default. Partial data
            // is never applied.
            if (string.IsNullOrEmpty(json))
            {
                // Default: all bands at the operate-mode maximum
                for (int i = 0; i < BAND_COUNT; i++)
                    _bandPowerValues[i] = Settings.MaxPowerInOperateMode;
                return;
            }

            try
            {
                var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
                // A number outside the short range throws JsonException here, which also leads to
                // the defaults.
                short[] values = JsonSerializer.Deserialize<short[]>(json, options);

                if (values == null || values.Length != BAND_COUNT)
                {
                    // Invalid data, use defaults
                    for (int i = 0; i < BAND_COUNT; i++)
                        _bandPowerValues[i] = Settings.MaxPowerInOperateMode;
                    return;
                }

                // Validate and copy values
                for (int i = 0; i < BAND_COUNT; i++)
                {
                    _bandPowerValues[i] = values[i] < 0 ? (short)0 : values[i];
                }
            }
            catch (JsonException)
            {
                // If deserialization fails, use defaults
                for (int i = 0; i < BAND_COUNT; i++)
                    _bandPowerValues[i] = Settings.MaxPowerInOperateMode;
            }
        }

        /// <summary>
        /// Gets band name for a given band index.
        /// Returns band designation (e.g., "160m", "80m", etc.)
        /// </summary>
        public string GetBandName(int bandNumber)
        {
            // Unlike the indexer, this never throws. Out-of-range indexes return "Unknown".
            return bandNumber switch
            {
                0 => "160m",
                1 => "80m",
                2 => "60m",
                3 => "40m",
                4 => "30m",
                5 => "20m",
                6 => "17m",
                7 => "15m",
                8 => "12m",
                9 => "10m",
                10 => "6m",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Saves the power control settings to the Settings object.
        /// </summary>
        public bool Save()
        {
            // This returns false when nothing has changed, so callers can skip persisting
            // settings.
            if (!_isdirty)
                return false;

            Settings.PowerControlBandValues = ToJson();
            _isdirty = false;
            return true;
        }

        /// <summary>
        /// Restores the power control settings from the Settings object.
        /// </summary>
        public void Restore()
        {
            string json = Settings.PowerControlBandValues;
            FromJson(json);
            // Dirty is cleared even when defaults were substituted, so Save will not write them
            // back until a setter runs.
            _isdirty = false;
        }

    }
}
