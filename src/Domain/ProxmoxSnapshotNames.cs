namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The name shapes Proxmox accepts for a machine snapshot: a leading ASCII letter followed by
/// ASCII letters, digits or underscores, within a bounded length.
/// </summary>
internal static class ProxmoxSnapshotNames
{
    /// <summary>
    /// Both bounds are inclusive, so "ab" passes and "a" fails. A name with a leading digit, such
    /// as "1st", fails too.
    /// </summary>
    public const int MinLength = 2;
    public const int MaxLength = 40;

    private const char Underscore = '_';

    /// <summary>Whether the snapshot named by <paramref name="name"/> is one Proxmox can take.</summary>
    public static bool IsValid(string? name) =>
        name is not null &&
        name.Length >= MinLength &&
        name.Length <= MaxLength &&
        char.IsAsciiLetter(name[0]) &&
        name.All(character => char.IsAsciiLetterOrDigit(character) || character == Underscore);
}
