using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Reads the disk sizes Proxmox reports in its configuration and resize operands.
/// </summary>
internal static class ProxmoxSizes
{
    public const long BytesPerKiB = 1024;
    public const long BytesPerMiB = BytesPerKiB * 1024;
    public const long BytesPerGiB = BytesPerMiB * 1024;
    public const long BytesPerTiB = BytesPerGiB * 1024;

    private const long NoUnit = 0;

    private const char KiBLetter = 'K';
    private const char MiBLetter = 'M';
    private const char GiBLetter = 'G';
    private const char TiBLetter = 'T';

    /// <summary>Reads <c>32G</c>, <c>1024M</c>, or a bare byte count.</summary>
    public static long? ParseDiskSize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the last character is taken as a unit, and only in upper case. So "32g" keeps its
        // letter in the number and fails to parse.
        var unit = UnitFactor(text[^1]);
        var number = unit == NoUnit ? text : text[..^1];
        var factor = unit == NoUnit ? 1 : unit;

        if (!long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
        {
            return null;
        }

        // A size too large for long gives null rather than wrapping. Example: "32G" is 32 ×
        // 1073741824 = 34359738368 bytes.
        return parsed <= long.MaxValue / factor ? parsed * factor : null;
    }

    /// <summary>The whole GiBs <c>size=&lt;N&gt;G</c> needs to request at least this many bytes.</summary>
    public static long ToGiBCeiling(long bytes) =>
        (bytes + BytesPerGiB - 1) / BytesPerGiB;

    private static long UnitFactor(char unit) => unit switch
    {
        KiBLetter => BytesPerKiB,
        MiBLetter => BytesPerMiB,
        GiBLetter => BytesPerGiB,
        TiBLetter => BytesPerTiB,
        _ => NoUnit
    };
}
