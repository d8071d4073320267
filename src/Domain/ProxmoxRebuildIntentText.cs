using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The text carrier recording how a Proxmox rebuild resizes the machine.
/// </summary>
internal static class ProxmoxRebuildIntentText
{
    private const string CoresKey = "cores";
    private const string MemoryKey = "memory";
    private const string DiskKey = "disk";
    private const string NameKey = "name";

    private const char PartSeparator = ' ';
    private const char ValueSeparator = '=';

    /// <summary>Renders the intent, including its name only when it can travel safely.</summary>
    public static string Write(ProxmoxRebuildIntent intent)
    {
        var parts = new List<string>
        {
            Pair(CoresKey, intent.Sizing.Cores),
            Pair(MemoryKey, intent.Sizing.MemoryMiB),
            Pair(DiskKey, intent.Sizing.DiskBytes)
        };

        // A requested name rides the carrier only while it still passes the identifier rule.
        // An unsafe name is left off rather than failing the whole carrier.
        if (ProxmoxNames.IsValid(intent.Name))
        {
            parts.Add(NameKey + ValueSeparator + intent.Name);
        }

        return string.Join(PartSeparator, parts);
    }

    /// <summary>
    /// Reads an intent back, or none for text predating the intent or one without usable sizing.
    /// </summary>
    public static ProxmoxRebuildIntent? Read(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in text.Split(PartSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two pieces keeps any '=' inside a value. A part with no '='
            // is dropped, and a repeated key keeps its last value.
            var pair = part.Split(ValueSeparator, 2);
            if (pair.Length == 2)
            {
                values[pair[0]] = pair[1];
            }
        }

        // NumberStyles.None rejects signs, spaces and decimal points, so a negative or fractional
        // value fails to parse. A missing key fails the same way. The upper bounds keep cores and
        // memory within int for the casts below.
        if (!TryNumber(values, CoresKey, out var cores) ||
            !TryNumber(values, MemoryKey, out var memory) ||
            !TryNumber(values, DiskKey, out var disk) ||
            cores < 1 || cores > int.MaxValue ||
            memory < 1 || memory > int.MaxValue ||
            disk < 1)
        {
            return null;
        }

        var name = values.GetValueOrDefault(NameKey);
        return new ProxmoxRebuildIntent(
            new ProxmoxSizing((int)cores, (int)memory, disk),
            ProxmoxNames.IsValid(name) ? name : null);
    }

    private static bool TryNumber(
        IReadOnlyDictionary<string, string> values, string key, out long number)
    {
        number = 0;
        return values.TryGetValue(key, out var text)
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    private static string Pair(string key, long value) =>
        key + ValueSeparator + value.ToString(CultureInfo.InvariantCulture);
}
