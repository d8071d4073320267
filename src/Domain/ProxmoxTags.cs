namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Reads and edits Proxmox VM tag lists.
/// </summary>
internal static class ProxmoxTags
{
    private const char WrittenSeparator = ';';

    /// <summary>
    /// Any of these separators is accepted on read, but writing always uses ';'. So "a, b c" is
    /// written back as "a;b;c".
    /// </summary>
    private static readonly char[] ReadSeparators = [';', ',', ' '];

    /// <summary>Splits a tag value into its tags, in the order Proxmox lists them.</summary>
    public static IReadOnlyList<string> Parse(string? tags)
    {
        if (string.IsNullOrWhiteSpace(tags))
        {
            // A null or blank value yields no tags, so Add(null, "x") gives "x".
            return [];
        }

        return tags.Split(ReadSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Whether <paramref name="tag"/> is one of the listed tags, ignoring case.</summary>
    public static bool Contains(string? tags, string tag) =>
        Parse(tags).Contains(tag, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds <paramref name="tag"/> to a tag value, leaving every listed tag in its place and keeping
    /// Proxmox's own separator, so the rest of a hand-configured tag list survives a write.
    /// </summary>
    public static string Add(string? tags, string tag)
    {
        var listed = Parse(tags).ToList();

        // The check ignores case, so adding "Web" to a list holding "web" leaves the list
        // unchanged. The listed casing is kept.
        if (!listed.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            listed.Add(tag);
        }

        return string.Join(WrittenSeparator, listed);
    }
}
