namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Guards a freshly generated machine root password before it is written anywhere.
/// </summary>
internal static class ProxmoxRootPasswords
{
    /// <summary>Whether the password is not blank and carries no control characters.</summary>
    public static bool IsAcceptable(string? password) =>
        !string.IsNullOrWhiteSpace(password) && !password.Any(char.IsControl);
}
