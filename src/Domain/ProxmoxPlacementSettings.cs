namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using System.Linq;

/// <summary>What an administrator entered for where a machine is created.</summary>
/// <param name="Storage">Where the cloned disk goes, or <c>null</c>.</param>
/// <param name="Pool">The resource pool the machine joins, or <c>null</c>.</param>
/// <param name="TargetNode">The node the machine is created on instead of the template's, or <c>null</c>.</param>
/// <param name="Format">The cloned disk's format, or <c>null</c>.</param>
internal sealed record ProxmoxPlacementSettings(
    string? Storage,
    string? Pool,
    string? TargetNode,
    string? Format
)
{
    /// <summary>The longest name Proxmox keeps for a storage or a pool.</summary>
    private const int MaxIdLength = 64;

    /// <summary>The formats a disk can be imported in.</summary>
    private static readonly string[] Formats = ["raw", "qcow2", "vmdk"];

    /// <summary>What an administrator sees for a storage that is not one.</summary>
    private const string StorageInvalid =
        "The storage setting is not a storage id: letters, digits, dots, hyphens and underscores, starting with a letter.";

    /// <summary>What an administrator sees for a pool that is not one.</summary>
    private const string PoolInvalid =
        "The pool setting is not a pool id: letters, digits, dots, hyphens and underscores, starting with a letter.";

    /// <summary>What an administrator sees for a node that is not one.</summary>
    private const string TargetNodeInvalid =
        "The target node setting is not a node name: letters, digits and hyphens, starting with a letter or a digit.";

    /// <summary>What an administrator sees for a backup storage that is not one.</summary>
    private const string BackupStorageInvalid =
        "The backup storage setting is not a storage id: letters, digits, dots, hyphens and underscores, starting with a letter.";

    /// <summary>What an administrator sees for a format Proxmox cannot import as.</summary>
    private const string FormatInvalid =
        "The disk format setting is not one of raw, qcow2 or vmdk.";

    /// <summary>Reads what the administrator entered.</summary>
    /// <returns>The settings.</returns>
    /// <exception cref="ProxmoxSettingException">A setting is not one Proxmox accepts.</exception>
    public ProxmoxPlacement Read() => new(
        Checked(Storage, IsId, StorageInvalid),
        Checked(Pool, IsId, PoolInvalid),
        Checked(TargetNode, IsNodeName, TargetNodeInvalid),
        Checked(Format, IsFormat, FormatInvalid));

    /// <summary>The storage the machine's backups are written to.</summary>
    /// <param name="text">The setting as entered, or <c>null</c> when the general settings have none.</param>
    /// <returns>The storage id, or <c>null</c> when there is none.</returns>
    /// <exception cref="ProxmoxSettingException">The setting is not a storage id.</exception>
    public static string? ReadBackupStorage(string? text) =>
        Checked(text, IsId, BackupStorageInvalid);

    /// <summary>Whether product overrides the general settings leave the result an acceptable combination.</summary>
    /// <param name="options">The product's overrides, by the setting's key, or <c>null</c> for none.</param>
    /// <returns>Whether every setting that is set is valid.</returns>
    /// <remarks>
    /// The same combination the hook checks reads, so the question the panel asks of a save says
    /// what the provisioning will accept — and a surface that validates through this sees a
    /// product override the way it is used.
    /// </remarks>
    public static bool OptionsAreValid(System.Collections.Generic.IReadOnlyDictionary<string, string>? options) =>
        new ProxmoxPlacementSettings(null, null, null, null).WithOptions(options).AreValid();

    /// <summary>These settings with the product's overrides applied.</summary>
    /// <param name="options">The product's overrides, by the setting's key, or <c>null</c> for none.</param>
    /// <returns>The settings the provisioning uses.</returns>
    public ProxmoxPlacementSettings WithOptions(System.Collections.Generic.IReadOnlyDictionary<string, string>? options)
    {
        // Without overrides the same instance is returned unchanged.
        if (options is null)
        {
            return this;
        }

        // An override that is empty or whitespace falls back to the general setting, so a product
        // cannot blank out a general setting by entering nothing. Overrides are not checked here.
        // Read or AreValid checks them afterwards, and an untrimmed override is trimmed only
        // there.
        return new ProxmoxPlacementSettings(
            Overridden(Storage, options, ProxmoxConfigKeys.CloneStorage),
            Overridden(Pool, options, ProxmoxConfigKeys.ClonePool),
            Overridden(TargetNode, options, ProxmoxConfigKeys.CloneTargetNode),
            Overridden(Format, options, ProxmoxConfigKeys.CloneFormat));
    }

    /// <summary>Whether every setting that is set is valid.</summary>
    public bool AreValid() =>
        TryCheck(Storage, IsId, out _)
        && TryCheck(Pool, IsId, out _)
        && TryCheck(TargetNode, IsNodeName, out _)
        && TryCheck(Format, IsFormat, out _);

    /// <summary>The override, or the general setting when there is none.</summary>
    private static string? Overridden(string? setting, System.Collections.Generic.IReadOnlyDictionary<string, string> options, string key) =>
        options.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : setting;

    /// <summary>The value, or <c>null</c> when there is none; an exception when it is not one of its kind.</summary>
    private static string? Checked(string? text, System.Func<string, bool> isValid, string problem) =>
        TryCheck(text, isValid, out var value) ? value : throw new ProxmoxSettingException(problem);

    /// <summary>Whether the text is one of its kind, with the value when it is and none when there is none.</summary>
    private static bool TryCheck(string? text, System.Func<string, bool> isValid, out string? value)
    {
        // Trimming here means Checked returns the trimmed value, not the text as entered.
        value = text?.Trim();
        // An absent or blank setting is always valid and reads as null. So a product that leaves
        // everything unset passes AreValid.
        if (string.IsNullOrEmpty(value))
        {
            value = null;
            return true;
        }

        // isValid only ever sees a non-empty trimmed string. That is why IsId can read value[0].
        // IsFormat compares ordinally, so "QCOW2" fails where "qcow2" passes.
        return isValid(value);
    }

    /// <summary>Whether the text is a Proxmox id — a storage or a pool.</summary>
    private static bool IsId(string value) =>
        value.Length <= MaxIdLength
        && char.IsAsciiLetter(value[0])
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>Whether the text is a node's name.</summary>
    private static bool IsNodeName(string value) => ProxmoxNames.IsValid(value);

    /// <summary>Whether the text is a format Proxmox can import as.</summary>
    private static bool IsFormat(string value) => Formats.Contains(value, System.StringComparer.Ordinal);
}
