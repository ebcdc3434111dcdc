/*
 * Records one mismatch between the local meter registry and the radio's meters (its kind, alias,
 * name and both meter numbers) and formats it as a log line.
 */
using IxriNex.Common;
using IxriNex.RADIO;
using la;

namespace IxriNex.Interlock;

/// <summary>
/// Fine granularity of mismatch identification
/// </summary>
public sealed class MeterSanityIssue
{
    public MeterSanityIssueKind Kind { get; init; }
    public string MeterAlias { get; init; } = string.Empty;
    public string MeterName { get; init; } = string.Empty;
    public int RegistryMeterNumber { get; init; }
    public int RadioMeterNumber { get; init; }

    /// <summary>
    /// Kind picks the fields: NumberMismatch shows both numbers, MissingFromRadio only the registry
    /// number, and DuplicateOnRadio and OrphanOnRadio only the radio number, with orphans omitting
    /// the alias; any other kind shows both.
    /// </summary>
    public override string ToString() => Kind switch
    {
        MeterSanityIssueKind.NumberMismatch => $"{MeterAlias}{pf.BF()}{MeterName}{pf.FR()}{RegistryMeterNumber}{pf.Fr()}{RadioMeterNumber}",
        MeterSanityIssueKind.MissingFromRadio => $"{MeterAlias}{pf.BF()}{MeterName}{pf.FR()}{RegistryMeterNumber}{pf.FS()}",
        MeterSanityIssueKind.DuplicateOnRadio => $"{MeterAlias}{pf.BF()}{MeterName}{pf.Fs()}{RadioMeterNumber}{pf.FT()}",
        MeterSanityIssueKind.OrphanOnRadio => $"{MeterName}{pf.Ft()}{RadioMeterNumber}{pf.FU()}",
        _ => $"{MeterAlias}{pf.BF()}{MeterName}{pf.Fu()}{RegistryMeterNumber}{pf.FV()}{RadioMeterNumber}",
    };
}
