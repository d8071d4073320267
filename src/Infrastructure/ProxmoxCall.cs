namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;

using System.Net.Http;
using System.Collections.Generic;

/// <summary>
/// One outgoing Proxmox request: the verb, the path under <c>/api2/json/</c> and the
/// <c>key=value</c> pairs that ride the query string or the form body depending on the verb.
/// </summary>
/// <param name="method">The HTTP verb.</param>
/// <param name="operation">The stable, secret-free name errors are prefixed with.</param>
/// <param name="path">The path relative to the Proxmox API root.</param>
/// <param name="arguments">The named values the verb carries.</param>
internal sealed class ProxmoxCall(
    HttpMethod method,
    string operation,
    string path,
    IReadOnlyList<KeyValuePair<string, string>> arguments)
{
    /// <summary>A call that carries no arguments.</summary>
    public ProxmoxCall(HttpMethod method, string operation, string path)
        : this(method, operation, path, [])
    {
    }

    /// <summary>Gets the HTTP verb.</summary>
    public HttpMethod Method { get; } = method;

    /// <summary>Gets the operation name.</summary>
    public string Operation { get; } = operation;

    /// <summary>Gets the path under the Proxmox API root.</summary>
    public string Path { get; } = path;

    /// <summary>Gets the named arguments.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Arguments { get; } = arguments;

    /// <summary>Gets a value indicating whether the arguments ride a form body rather than the query string.</summary>
    public bool HasBody => Method == HttpMethod.Post || Method == HttpMethod.Put;

    /// <inheritdoc />
    public override string ToString() => Operation;
}
