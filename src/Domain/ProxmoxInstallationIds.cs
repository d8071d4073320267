namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using System.Security.Cryptography;

/// <summary>
/// The strings Proxmox is handed to tell one installation apart from another.
/// Pure.
/// </summary>
internal static class ProxmoxInstallationIds
{
    /// <summary>How many random bytes make the number of one installation.</summary>
    private const int ByteCount = 8;

    /// <summary>A number no other installation carries.</summary>
    public static string Create() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(ByteCount)).ToLowerInvariant();
}
