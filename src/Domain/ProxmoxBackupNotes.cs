using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The layout of a backup's notes: a single line of text the creation request writes and
/// the listing reads back.
/// </summary>
internal static class ProxmoxBackupNotes
{
    /// <summary>
    /// The longest machine name the notes carry.
    /// </summary>
    public const int MaxLength = 255;

    // The sequence the backup-creation endpoint reads as the start of a template variable,
    // which a name travelling in the notes must not contain.
    private const string VariableStart = "{{";

    // Both line-break characters ending the notes at the first of a single line.
    private static readonly char[] LineBreaks = ['\r', '\n'];

    /// <summary>
    /// The machine name a stored notes text names — its first line — or <c>null</c>
    /// when the notes carry none, because no notes text exists or its first line is blank.
    /// </summary>
    /// <param name="notes">The archive's notes, as the listing reports them.</param>
    public static string? NameOf(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        // Both break characters are searched for, so "name\r\nrest" yields "name" without a
        // trailing '\r'.
        int end = notes.IndexOfAny(LineBreaks);
        string line = end < 0 ? notes : notes[..end];
        // Notes that open with a line break yield null even when later lines hold text, because
        // only the first line names the machine.
        return string.IsNullOrWhiteSpace(line) ? null : line;
    }

    /// <summary>
    /// Whether a machine name can travel in the backup notes: a non-blank line within the
    /// length limit that trims to itself, contains no template variable start and no
    /// control character.
    /// </summary>
    /// <param name="name">The machine name the backup names.</param>
    public static bool IsValid(string? name)
    {
        // The trim test rejects leading or trailing spaces, so NameOf reads back exactly what was
        // written. The control-character test also excludes '\r' and '\n', which keeps a valid
        // name on one line. The limit counts UTF-16 code units.
        return !string.IsNullOrWhiteSpace(name)
            && name.Length <= MaxLength
            && name == name.Trim()
            && !name.Contains(VariableStart, StringComparison.Ordinal)
            && !name.Any(char.IsControl);
    }
}
