namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Which names a new guest may be given: ASCII letters, digits and hyphens, beginning
/// and ending with a letter or a digit, and no longer than the limit. Pure.
/// </summary>
internal static class ProxmoxNames
{
    /// <summary>How long a name of the guest may be.</summary>
    public const int MaxLength = 63;

    /// <summary>The only mark a name carries that is not a letter or a digit.</summary>
    private const char Hyphen = '-';

    /// <summary>Whether the name is one a guest may be given.</summary>
    public static bool IsValid(string? name) =>
        !string.IsNullOrEmpty(name) &&
        name.Length <= MaxLength &&
        char.IsAsciiLetterOrDigit(name[0]) &&
        char.IsAsciiLetterOrDigit(name[^1]) &&
        name.All(character => char.IsAsciiLetterOrDigit(character) || character == Hyphen);
}
