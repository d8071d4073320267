namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Dtos;

/// <summary>
/// The decoded form of one Proxmox API response — an HTTP status plus the body's data
/// payload, which is a single object or a list of them.
/// </summary>
internal sealed record ProxmoxReplyWire
{
    /// <summary>
    /// Create the reply from its decoded parts.
    /// </summary>
    /// <param name="Status">The HTTP status code.</param>
    /// <param name="Value">The body's "data" value as text, or null when it has none.</param>
    /// <param name="Object">The "data" payload as one object, when it is one.</param>
    /// <param name="Items">The "data" payload as objects, when it is a list.</param>
    public ProxmoxReplyWire(int Status, string? Value, ProxmoxObjectWire? Object, IReadOnlyList<ProxmoxObjectWire>? Items)
    {
        // The parts are stored as given. The decoder picks which of Value, Object and Items
        // carries "data", and all three may be null when the body has no data.
        this.Status = Status;
        this.Value = Value;
        this.Object = Object;
        this.Items = Items;
    }

    /// <summary>
    /// The HTTP status code.
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// The body's "data" member as text, when it is a single value — the shape of a task
    /// identifier or a generated VMID — otherwise null.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// The body's "data" member as one object, when it is one.
    /// </summary>
    public ProxmoxObjectWire? Object { get; init; }

    /// <summary>
    /// The body's "data" member as objects, when it is a list.
    /// </summary>
    public IReadOnlyList<ProxmoxObjectWire>? Items { get; init; }
}
