using System.Globalization;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Dtos;

/// <summary>
/// One data object of a Proxmox response, kept as its raw property strings.
/// Proxmox freely mixes JSON numbers and numeric strings for the same property, so
/// it is converted only where the value is actually consumed.
/// </summary>
internal sealed record ProxmoxObjectWire
{
    /// <summary>
    /// Create the object from its raw property values.
    /// </summary>
    /// <param name="Fields">The object's properties keyed by field name.</param>
    public ProxmoxObjectWire(IReadOnlyDictionary<string, string> Fields)
    {
        this.Fields = Fields;
    }

    /// <summary>
    /// The object's properties keyed by field name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; }

    /// <summary>
    /// One property as text, or <c>null</c> when absent.
    /// </summary>
    /// <param name="name">The field name.</param>
    public string Text(string name)
    {
        return Fields.TryGetValue(name, out string? text) ? text : null;
    }

    /// <summary>
    /// One property as a whole number. Proxmox sometimes renders a whole number with a
    /// decimal point, so <c>12.0</c> reads as <c>12</c>; anything that is not a whole
    /// number in Int64 range reads as <c>null</c> rather than truncating.
    /// </summary>
    /// <param name="name">The field name.</param>
    public long? Long(string name)
    {
        string text = Text(name);
        if (text is null)
        {
            return null;
        }

        // Plain integers are tried first. AllowLeadingSign permits a sign but no spaces,
        // separators or exponent, so text like "12.0" or "1e3" falls through to the floating-point
        // path.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole))
        {
            return whole;
        }

        // "12.0" reads as 12, "12.5" fails the floor test and "NaN" fails IsFinite, so both read
        // as null. The bound is 2^63: long.MaxValue rounds up to it as a double, so the strict
        // less-than keeps the cast below from overflowing.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
            && double.IsFinite(real)
            && real == Math.Floor(real)
            && Math.Abs(real) < 9.2233720368547758E18)
        {
            return (long)real;
        }

        return null;
    }

    /// <summary>
    /// One property as a 32-bit number, or <c>null</c> when absent or out of range.
    /// </summary>
    /// <param name="name">The field name.</param>
    public int? Integer(string name)
    {
        long? value = Long(name);
        // A value outside Int32 such as 3000000000 reads as null rather than wrapping to a
        // negative number.
        return value is >= int.MinValue and <= int.MaxValue ? (int)value.Value : null;
    }

    /// <summary>
    /// One property as a floating-point number, or <c>null</c> when absent, unparsable
    /// or not finite.
    /// </summary>
    /// <param name="name">The field name.</param>
    public double? Number(string name)
    {
        string text = Text(name);
        return text is not null
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value)
                ? value
                : null;
    }

    /// <summary>
    /// One property as a boolean; Proxmox flags are 0 or 1 but true/false is accepted.
    /// </summary>
    /// <param name="name">The field name.</param>
    public bool Flag(string name)
    {
        string text = Text(name);
        // Only exact "1", or "true" in any case, is on. Absent, "0", "false" and any other text
        // all read as false, never as an error.
        return string.Equals(text, ProxmoxFields.On, StringComparison.Ordinal)
            || string.Equals(text, ProxmoxFields.True, StringComparison.OrdinalIgnoreCase);
    }
}
