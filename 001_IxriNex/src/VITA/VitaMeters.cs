namespace IxriNex.VITA;

using System;

/// <summary>
/// Metadata describing a single meter, gathered from a VITA context payload.
/// </summary>
public sealed class MeterContext
{
    /// <summary>
    /// Unique identifier of the meter (row within the amplifier schema).
    /// </summary>
    public ushort MeterId
    {
        get; set;
    }

    /// <summary>
    /// Logical source identifier (e.g., "Radio" or "Amp").
    /// </summary>
    public string Source
    {
        get; set;
    }

    /// <summary>
    /// Numeric ordinal for the source (0 for radio, 1 for amp, etc.).
    /// </summary>
    public int SourceOrdinal
    {
        get; set;
    }

    /// <summary>
    /// Human readable short name (e.g., "Forward Power").
    /// </summary>
    public string Name
    {
        get; set;
    }

    /// <summary>
    /// Longer description from the payload tail, if populated.
    /// </summary>
    public string Description
    {
        get; set;
    }

    /// <summary>
    /// Engineering unit (e.g., "dB", "Amps", "Watts") decoded from the payload tail.
    /// </summary>
    public string Unit
    {
        get; set;
    }

    /// <summary>
    /// Expected low-end value in engineering units.
    /// </summary>
    public double? Low
    {
        get; set;
    }

    /// <summary>
    /// Expected high-end value in engineering units.
    /// </summary>
    public double? High
    {
        get; set;
    }

    /// <summary>
    /// Sampling rate in frames per second.
    /// </summary>
    public int? Fps
    {
        get; set;
    }

    /// <summary>
    /// True when the source reports peak-hold data instead of instantaneous samples.
    /// </summary>
    public bool Peak
    {
        get; set;
    }
}

/// <summary>
/// Decoded 16-bit meter sample derived from VITA data packets.
/// </summary>
public sealed class MeterSample
{
    /// <summary>
    /// Identifier of the meter the sample belongs to.
    /// </summary>
    public ushort MeterId
    {
        get; set;
    }

    /// <summary>
    /// Raw signed 16-bit value straight from the packet.
    /// </summary>
    public short RawValue
    {
        get; set;
    }

    /// <summary>
    /// Raw value converted to engineering units when meter metadata is known; otherwise null.
    /// </summary>
    public double? EngineeringValue
    {
        get; set;
    }

    /// <summary>
    /// UTC timestamp derived from the VITA header (integer + fractional seconds).
    /// </summary>
    public DateTime UtcTimestamp
    {
        get; set;
    }
}
