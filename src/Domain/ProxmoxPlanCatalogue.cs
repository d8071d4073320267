using System.Globalization;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>The offered plans, parsed from one setting as text.</summary>
/// <remarks>
/// Each line is <c>name,cores,memory MiB,disk GiB</c>, optionally followed by limits as
/// <c>key=value</c>. Empty lines are ignored, and an error names its 1-based line rather
/// than leaving an operator to count.
/// </remarks>
internal sealed class ProxmoxPlanCatalogue
{
    private const char PartSeparator = ',';
    private const char LineSeparator = '\n';
    private const int PartCount = 4;
    private const char LimitSeparator = '=';
    // Optional limits, each as key=value after the four plan parts, each key at most once.
    private const string CpuLimitKey = "cpulimit";
    private const string CpuUnitsKey = "cpuunits";
    private const string RateKey = "rate";
    private const string DiskMBpsKey = "mbps";
    private const string DiskIopsKey = "iops";
    private const string TrafficKey = "traffic";
    // The ceilings Proxmox itself enforces: the CPU cap, its weight range, and
    // network and disk rates it will take in integer MB/s.
    private const int MaxCpuLimit = 128;
    private const int MinCpuUnits = 1;
    private const int MaxCpuUnits = 262_144;
    private const int MaxRate = 1_000_000;
    private const int NamePart = 0;
    private const int CoresPart = 1;
    private const int MemoryPart = 2;
    private const int DiskPart = 3;
    private const string WrongPartCountFormat =
        "Line {0} of the plans setting does not have four parts. " +
        "Expected: name, cores, memory in MiB, disk in GiB, then optional limits as key=value.";
    private const string BadLimitFormat =
        "Line {0} of the plans setting has a limit that is unknown, repeated or out of range. " +
        "Expected: cpulimit, cpuunits, rate, mbps, iops or traffic, each once, as key=value.";
    private const string EmptyNameFormat =
        "Line {0} of the plans setting has no name. Expected: name, cores, memory in MiB, disk in GiB.";
    private const string NotPositiveFormat =
        "Line {0} of the plans setting has a number that is not a whole number above zero. " +
        "Expected: name, cores, memory in MiB, disk in GiB.";
    private const string DuplicateNameFormat =
        "Line {0} of the plans setting repeats the name of an earlier plan. Expected: each name once.";

    private ProxmoxPlanCatalogue(IReadOnlyList<ProxmoxPlan> plans) => Plans = plans;

    /// <summary>The plans, in the order they were configured.</summary>
    public IReadOnlyList<ProxmoxPlan> Plans { get; }

    /// <summary>Parses the setting text, reporting a bad line with its number.</summary>
    public static ProxmoxPlanCatalogue Parse(string text)
    {
        var plans = new List<ProxmoxPlan>();
        // A null setting parses as an empty catalogue. Splitting on '\n' alone leaves a trailing
        // '\r' from Windows line endings, which the trim below removes.
        var lines = (text ?? string.Empty).Split(LineSeparator);
        for (var row = 0; row < lines.Length; row++)
        {
            var line = lines[row].Trim();
            if (line.Length == 0)
                continue;
            // Blank lines are skipped but still counted, so the reported number matches the line
            // in the text.
            var plan = ParseLine(line, row + 1);
            // Names compare ordinally, as in Find, so "Basic" and "basic" are two different plans.
            if (plans.Any(existing => string.Equals(existing.Name, plan.Name, StringComparison.Ordinal)))
                throw Fault(DuplicateNameFormat, row + 1);
            plans.Add(plan);
        }

        return new ProxmoxPlanCatalogue(plans);
    }

    /// <summary>The plan with that name, or none.</summary>
    public ProxmoxPlan? Find(string name)
        => Plans.FirstOrDefault(plan => string.Equals(plan.Name, name, StringComparison.Ordinal));

    /// <summary>The plan that matches these cores, memory and disk, or none.</summary>
    /// <remarks>For a service created outside the panel, whose plan option came back empty.</remarks>
    public ProxmoxPlan? MatchPlan(int? cores, long? memoryBytes, long? diskBytes)
    {
        var name = Match(cores, memoryBytes, diskBytes);
        return name is null ? null : Find(name);
    }

    /// <summary>The name of the plan that matches these cores, memory and disk, or none.</summary>
    /// <remarks>
    /// A plan sizes the VM and its disk exactly, so a plan covers a VM exactly when its
    /// cores and memory match and its disk is at least the VM's, since disk only grows. A
    /// VM cut below a plan by hand therefore matches no plan. Where several fit, the one
    /// with the largest disk is the plan itself; a tie at that disk gives no answer, since
    /// the admin may have written the same plan twice.
    /// </remarks>
    public string? Match(int? cores, long? memoryBytes, long? diskBytes)
    {
        // Any unknown size gives no match rather than a guess.
        if (cores is null || memoryBytes is null || diskBytes is null)
            return null;
        var fits = Plans
            .Where(plan => plan.Cores == cores
                && plan.MemoryBytes == memoryBytes
                && plan.DiskBytes <= diskBytes)
            .ToList();
        if (fits.Count == 0)
            return null;
        // Example: plans of 2 cores, 2048 MiB with 20 GiB and 40 GiB disks both fit a VM of 2
        // cores, 2 GiB and 50 GiB. The 40 GiB plan wins. A second 40 GiB plan would give null.
        var largest = fits.Max(plan => plan.DiskGiB);
        var atLargest = fits.Where(plan => plan.DiskGiB == largest).ToList();
        return atLargest.Count == 1 ? atLargest[0].Name : null;
    }

    private static ProxmoxPlan ParseLine(string line, int lineNumber)
    {
        // Every part after the first four is a limit, and names and numbers are trimmed of
        // surrounding spaces.
        var parts = line.Split(PartSeparator, StringSplitOptions.TrimEntries);
        if (parts.Length < PartCount)
            throw Fault(WrongPartCountFormat, lineNumber);
        if (parts[NamePart].Length == 0)
            throw Fault(EmptyNameFormat, lineNumber);
        // All three numbers share one message, so the first bad one stops the check.
        if (!TryPositive(parts[CoresPart], out var cores)
            || !TryPositive(parts[MemoryPart], out var memory)
            || !TryPositive(parts[DiskPart], out var disk))
            throw Fault(NotPositiveFormat, lineNumber);

        var limits = ParseLimits(parts.Skip(PartCount).ToList(), lineNumber);
        return new ProxmoxPlan(parts[NamePart], cores, memory, disk, limits);
    }

    /// <summary>Parses the <c>key=value</c> limits, which may be none at all.</summary>
    private static ProxmoxPlanLimits? ParseLimits(IReadOnlyList<string> parts, int lineNumber)
    {
        // Null rather than None, so a plan with no limits keeps Limits null and EffectiveLimits
        // supplies None.
        if (parts.Count == 0)
            return null;
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            // A count of 2 keeps any further '=' in the value, which then fails the number check.
            // A part with no '=' reads as an extra plan part, hence the part-count message.
            var pair = part.Split(LimitSeparator, 2, StringSplitOptions.TrimEntries);
            // Keys are case-sensitive, so "CPULimit" is unknown. The repeat check runs before
            // parsing.
            if (pair.Length != 2
                || values.ContainsKey(pair[0])
                || !TryLimit(pair[0], pair[1], out var parsed))
                throw Fault(pair.Length == 2 ? BadLimitFormat : WrongPartCountFormat, lineNumber);
            values[pair[0]] = parsed;
        }

        return new ProxmoxPlanLimits(
            values.TryGetValue(CpuLimitKey, out var cpuLimit) ? cpuLimit : null,
            values.TryGetValue(CpuUnitsKey, out var cpuUnits) ? cpuUnits : null,
            values.TryGetValue(RateKey, out var rate) ? rate : null,
            values.TryGetValue(DiskMBpsKey, out var mbps) ? mbps : null,
            values.TryGetValue(DiskIopsKey, out var iops) ? iops : null,
            values.TryGetValue(TrafficKey, out var traffic) ? traffic : null);
    }

    /// <summary>One limit's value, checked against what Proxmox will take for it.</summary>
    private static bool TryLimit(string key, string text, out int value)
    {
        // Zero fails for every key.
        if (!TryPositive(text, out value))
            return false;
        return key switch
        {
            CpuLimitKey => value <= MaxCpuLimit,
            CpuUnitsKey => value is >= MinCpuUnits and <= MaxCpuUnits,
            RateKey or DiskMBpsKey or DiskIopsKey or TrafficKey => value <= MaxRate,
            _ => false
        };
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. A value past int.MaxValue fails to
    /// parse.
    /// </summary>
    private static bool TryPositive(string text, out int value)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;

    private static ProxmoxSettingException Fault(string format, int lineNumber)
        => new(string.Format(CultureInfo.InvariantCulture, format, lineNumber));
}
