namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

/// <summary>
/// The fragments naming what went wrong with a Proxmox VE answer, reused between the
/// operations.
/// </summary>
internal static class ProxmoxProblems
{
    /// <summary>"The answer is not JSON".</summary>
    public const string NotJson = "the answer is not JSON";

    /// <summary>"The answer is not an object with a data member".</summary>
    public const string NotTheApi = "the answer is not an object with a data member";

    /// <summary>"Unexpected status".</summary>
    public const string UnexpectedStatus = "unexpected status";

    /// <summary>"The answer holds no version".</summary>
    public const string NoVersion = "the answer holds no version";

    /// <summary>"The answer holds no configuration".</summary>
    public const string NoConfiguration = "the answer holds no configuration";

    /// <summary>"The answer holds no status".</summary>
    public const string NoStatus = "the answer holds no status";

    /// <summary>"The answer holds no machine id".</summary>
    public const string NoMachineId = "the answer holds no machine id";

    /// <summary>"The answer holds no task id".</summary>
    public const string NoTaskId = "the answer holds no task id";

    /// <summary>"The answer holds no task status".</summary>
    public const string NoTaskStatus = "the answer holds no task status";

    /// <summary>"The task status is neither running nor stopped".</summary>
    public const string UnknownTaskStatus = "the task status is neither running nor stopped";

    /// <summary>"An entry holds no machine id".</summary>
    public const string EntryWithoutId = "an entry holds no machine id";

    /// <summary>"An entry holds no node".</summary>
    public const string EntryWithoutNode = "an entry holds no node";

    /// <summary>"An entry holds no name, volume or position".</summary>
    public const string EntryWithoutKey = "an entry holds no name, volume or position";

    /// <summary>"The answer holds no firewall options".</summary>
    public const string NoFirewallOptions = "the answer holds no firewall options";
}
