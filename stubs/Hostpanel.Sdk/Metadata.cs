// Stands in for the hosting panel's SDK: the product data a context names.
namespace Hostpanel.Sdk.Plugins.Metadata;

/// <summary>The package or plan a service was ordered with, by its name.</summary>
public sealed record PanelPackage(string Name);
