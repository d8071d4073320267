namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Edits a Proxmox property specification while leaving every part it does not name unchanged.
///
/// Rebuilding a property string from typed options the plugin does not fully model would
/// silently discard settings configured outside the panel.
/// </summary>
internal static class ProxmoxSpecText
{
    private const char PartSeparator = ',';
    private const char ValueSeparator = '=';

    /// <summary>Sets <c>key=value</c> inside the comma-separated <paramref name="spec"/>, preserving order.</summary>
    public static string Set(string spec, string key, string value)
    {
        List<string> parts = [.. spec.Split(PartSeparator)];
        var assignment = key + ValueSeparator + value;

        // The match includes the '=', so key "size" does not match "sizes=1". Only the first match
        // is replaced. Example: "local:32,ssd=1" with size=40G becomes "local:32,ssd=1,size=40G".
        var index = parts.FindIndex(part =>
            part.StartsWith(key + ValueSeparator, StringComparison.Ordinal));

        if (index < 0)
        {
            parts.Add(assignment);
        }
        else
        {
            parts[index] = assignment;
        }

        return string.Join(PartSeparator, parts);
    }
}
