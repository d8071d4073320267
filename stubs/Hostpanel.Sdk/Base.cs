// Stands in for the hosting panel's SDK: the base class a provisioning plug-in derives from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a plug-in the panel loads: its id, its log and its configuration.</summary>
public abstract class ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    /// <summary>The plug-in's id.</summary>
    public string Id { get; } = pluginId;

    /// <summary>The log the panel hands the plug-in.</summary>
    protected ILogger Logger { get; } = logger;

    /// <summary>The plug-in configuration value under the key, or null when it has none.</summary>
    protected string? GetConfig(string key) => configuration[key];
}
