using IxriNex.RADIO;

namespace IxriNex.Interlock;

/// <summary>
/// Compares the interlock registry's <see cref="MeterDefinition"/> rows against the radio's
/// metering list for one amplifier and reports any rows that don't agree: meters missing from
/// the radio, mis-numbered, duplicated on the radio, or present on the radio but not registered.
/// Pure function over plain data, so it's unit-testable.
/// </summary>
public static class MeterRegistrySanityChecker
{
    /// <param name="clientHandle">Which amplifier's meters to compare against, matched against
    /// each entry's SourceIndex; entries with a SourceIndex of -1 are never matched.</param>
    public static List<MeterSanityIssue> Compare(
        IReadOnlyCollection<MeterDefinition> registeredMeters,
        IEnumerable<MeterListItem> radioAmpEntries,
        uint clientHandle)
    {
        var issues = new List<MeterSanityIssue>();
        var radioForAmp = radioAmpEntries
            .Where(m => m.SourceIndex != -1 && m.SourceIndex == (int)clientHandle)
            .ToList();

        foreach (var meter in registeredMeters)
        {
            // Only this amplifier's radio rows with the same name, ignoring case, and a positive
            // id count; rows with unparsable ids drop out here.
            var radioEntries = radioForAmp
                .Where(m => string.Equals(m.Name, meter.MeterName, StringComparison.OrdinalIgnoreCase))
                .Select(m => ParseMeterId(m.MeterId))
                .Where(id => id > 0)
                .ToList();

            // Nothing usable on the radio, so neither a mismatch nor duplicates can be judged for
            // this meter.
            if (radioEntries.Count == 0)
            {
                issues.Add(new MeterSanityIssue
                {
                    Kind = MeterSanityIssueKind.MissingFromRadio,
                    MeterAlias = meter.MeterAlias,
                    MeterName = meter.MeterName,
                    RegistryMeterNumber = meter.MeterNumber,
                });
                continue;
            }

            // If the registry's number isn't among the radio's copies, the first radio copy is
            // taken as the one in use; every other copy is reported as a duplicate.
            bool mapped = radioEntries.Contains(meter.MeterNumber);
            if (!mapped)
            {
                issues.Add(new MeterSanityIssue
                {
                    Kind = MeterSanityIssueKind.NumberMismatch,
                    MeterAlias = meter.MeterAlias,
                    MeterName = meter.MeterName,
                    RegistryMeterNumber = meter.MeterNumber,
                    RadioMeterNumber = radioEntries[0],
                });
            }

            // The copy treated as in use is skipped exactly once, so two radio rows with the same
            // number still yield one duplicate.
            int readNumber = mapped ? meter.MeterNumber : radioEntries[0];
            bool firstCopy = false;
            foreach (var num in radioEntries)
            {
                if (!firstCopy && num == readNumber)
                {
                    firstCopy = true;
                    continue;
                }
                issues.Add(new MeterSanityIssue
                {
                    Kind = MeterSanityIssueKind.DuplicateOnRadio,
                    MeterAlias = meter.MeterAlias,
                    MeterName = meter.MeterName,
                    RegistryMeterNumber = meter.MeterNumber,
                    RadioMeterNumber = num,
                });
            }
        }

        // Orphans are judged by name only; a registered name never yields an orphan even when all
        // its radio ids were unparsable.
        var registeredNames = new HashSet<string>(
            registeredMeters.Select(m => m.MeterName), StringComparer.OrdinalIgnoreCase);
        foreach (var orphan in radioForAmp.Where(m => !registeredNames.Contains(m.Name)))
        {
            issues.Add(new MeterSanityIssue
            {
                Kind = MeterSanityIssueKind.OrphanOnRadio,
                MeterAlias = orphan.Name,
                MeterName = orphan.Name,
                RadioMeterNumber = ParseMeterId(orphan.MeterId),
            });
        }

        // Order: per registered meter its missing, mismatch and duplicate issues, then all orphans
        // in radio order.
        return issues;
    }

    /// <summary>0 if the id string isn't a positive integer; only real meter rows are worth
    /// comparing against a registry MeterNumber.</summary>
    private static int ParseMeterId(string? meterId) =>
        int.TryParse(meterId, out int n) && n > 0 ? n : 0;
}
