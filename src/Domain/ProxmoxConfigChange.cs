/*
 * Describes a partial guest configuration in which every member is optional, so null means "leave
 * unchanged". Record value equality gives the emptiness test. A hand-written ToString and
 * PrintMembers render all members in a fixed order but mask the cloud-init password.
 */
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>The subset of a guest's configuration a plan or partial action moves.</summary>
internal sealed record ProxmoxConfigChange(
    int? Cores = null, int? MemoryMiB = null, string? Tags = null,
    string? CloudInitUser = null, string? CloudInitPassword = null, string? SshPublicKey = null,
    string? Net0 = null, int? CpuLimit = null, int? CpuUnits = null,
    string? DiskKey = null, string? DiskSpec = null, string? IpConfig = null,
    string? Nameserver = null, string? SearchDomain = null)
{
    /// <summary>
    /// Record equality compares all fourteen members, so this is true only when every one is null;
    /// an empty string such as Tags = "" already makes the change non-empty.
    /// </summary>
    public bool IsEmpty => this == new ProxmoxConfigChange();

    const string NullText = "null";
    const string Assign = " = ";
    const string MemberSeparator = ", ";

    /// <summary>
    /// Each member is written as "Name = value", joined by ", ". A null member appends nothing
    /// after the " = ", so Cores = null prints as "Cores = ". The password is the exception and
    /// prints the word null.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(Cores)).Append(Assign).Append(Cores);
        builder.Append(MemberSeparator).Append(nameof(MemoryMiB)).Append(Assign).Append(MemoryMiB);
        builder.Append(MemberSeparator).Append(nameof(Tags)).Append(Assign).Append(Tags);
        builder.Append(MemberSeparator).Append(nameof(CloudInitUser)).Append(Assign).Append(CloudInitUser);
        builder.Append(MemberSeparator).Append(nameof(CloudInitPassword)).Append(Assign);
        // The mask is the same three characters whatever the password's length, including an empty
        // one.
        builder.Append(CloudInitPassword is null ? NullText : "***");                // never echo it
        builder.Append(MemberSeparator).Append(nameof(SshPublicKey)).Append(Assign).Append(SshPublicKey);
        builder.Append(MemberSeparator).Append(nameof(Net0)).Append(Assign).Append(Net0);
        builder.Append(MemberSeparator).Append(nameof(CpuLimit)).Append(Assign).Append(CpuLimit);
        builder.Append(MemberSeparator).Append(nameof(CpuUnits)).Append(Assign).Append(CpuUnits);
        builder.Append(MemberSeparator).Append(nameof(DiskKey)).Append(Assign).Append(DiskKey);
        builder.Append(MemberSeparator).Append(nameof(DiskSpec)).Append(Assign).Append(DiskSpec);
        builder.Append(MemberSeparator).Append(nameof(IpConfig)).Append(Assign).Append(IpConfig);
        builder.Append(MemberSeparator).Append(nameof(Nameserver)).Append(Assign).Append(Nameserver);
        builder.Append(MemberSeparator).Append(nameof(SearchDomain)).Append(Assign).Append(SearchDomain);
        return true;
    }

    /// <summary>
    /// For example, Cores = 2 with all else null gives "ProxmoxConfigChange { Cores = 2, MemoryMiB
    /// = , … SearchDomain =  }".
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(ProxmoxConfigChange));
        builder.Append(" { ");

        // PrintMembers always returns true, so the space before the closing brace is always
        // written.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }
}
