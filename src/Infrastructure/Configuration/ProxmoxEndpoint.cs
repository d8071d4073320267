using System.Globalization;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

/// <summary>
/// Where a Proxmox VE server is reached and how its requests are authorized.
/// </summary>
internal sealed class ProxmoxEndpoint
{
    // The path the management API answers under; relative request paths are resolved
    // below it rather than against the host alone, which would answer above it.
    private const string ApiPath = "/api2/json/";

    // The port the management API listens on.
    private const int ManagementPort = ProxmoxConnectionDefaults.Port;

    // The separators of a query string.
    private const string QuerySeparator = "&";
    private const string QueryPairSeparator = "=";

    // The single-property object rendering of the diagnostic text.
    private const string DescriptionFormat = "ProxmoxEndpoint {{ BaseAddress = {0}, Authorization = {1} }}";

    // What the diagnostic text shows in place of the authorization value.
    private const string RedactedSecret = "***";

    /// <summary>
    /// Create an endpoint over a base address and a ready authorization header value.
    /// </summary>
    /// <param name="baseAddress">The absolute root every relative request path resolves against.</param>
    /// <param name="authorization">The complete <c>Authorization</c> header value.</param>
    private ProxmoxEndpoint(Uri baseAddress, string authorization)
    {
        BaseAddress = baseAddress;
        _authorization = authorization;
    }

    /// <summary>
    /// Where requests are sent from: the resolved server host on the management port,
    /// with every relative request path resolved beneath the management API's root.
    /// </summary>
    public Uri BaseAddress { get; }

    // The complete header value, rather than its two halves, so building one request
    // does not rebuild the header string for every request after it.
    private readonly string _authorization;

    /// <summary>
    /// The endpoint described by <paramref name="server"/>, or <c>null</c> when its
    /// connection settings cannot be turned into one — a server not configured for SSL,
    /// an address that cannot resolve, or credentials Proxmox's token authentication
    /// cannot be built from.
    /// </summary>
    /// <param name="server">The server whose stored connection settings are read.</param>
    public static ProxmoxEndpoint? TryCreate(PanelServerConnection server)
    {
        // Proxmox has no unsecured management port, so a server not configured for SSL
        // offers no route to answer on — and sending a request anyway would put the
        // credential on the wire in clear.
        if (!server.UseSsl)
        {
            return null;
        }

        // Credentials are checked before any address work, so a null, blank or malformed token id
        // or secret returns null without touching the hostname.
        if (!IsTokenId(server.Username) || !IsSecret(server.ApiToken))
        {
            return null;
        }

        try
        {
            // The management interface is reached over HTTPS on its management port.
            string authorization = TokenPrefix + server.Username + SecretSeparator + server.ApiToken;
            // ApiPath's leading slash replaces any path on the base URI, and its trailing slash
            // keeps the last segment. Resolving "version" against ".../api2/json/" yields
            // ".../api2/json/version", whereas without the slash "json" would be replaced.
            return new ProxmoxEndpoint(new Uri(PanelServerAddress.BaseUri(server, ManagementPort)!, ApiPath), authorization);
        }
        catch (ArgumentException)
        {
            // The hostname contains an invalid character — legal stored data, simply not
            // one a URI can hold.
            return null;
        }
    }

    /// <summary>
    /// An absolute request address for a path beneath the management API's root, carrying
    /// the given query string with every name and value escaped.
    /// </summary>
    /// <param name="relativePath">The request path, relative to the management API's root.</param>
    /// <param name="query">The query string's values by name, in the order they are sent; a value may repeat.</param>
    public Uri BuildUri(string relativePath, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Each name and value is escaped separately, so an '&' or '=' inside a value cannot split
        // a pair. Pairs ("cf","AVERAGE") and ("timeframe","month") give
        // "cf=AVERAGE&timeframe=month". An empty sequence gives an empty query, and the URI
        // carries no '?'.
        string queryString = string.Join(
            QuerySeparator,
            query.Select(pair => Uri.EscapeDataString(pair.Key) + QueryPairSeparator + Uri.EscapeDataString(pair.Value)));
        // relativePath must not start with '/', or it resolves against the host root and drops
        // /api2/json/. Setting Query replaces any query already written into relativePath.
        return new UriBuilder(new Uri(BaseAddress, relativePath)) { Query = queryString }.Uri;
    }

    /// <summary>
    /// Add the authorization header to a request. Proxmox authenticates every call by
    /// header — no session cookie, no CSRF token, no query fallback — so it cannot be
    /// omitted from any request a descriptor sends.
    /// </summary>
    /// <param name="message">The request the header is added to.</param>
    public void Authorize(HttpRequestMessage message)
    {
        // AddWithoutValidation rather than Add: the token's secret is an opaque generated
        // string the management API alone interprets. The value is built only from a token
        // id (requiring '@' and '!', rejecting whitespace, control characters and '=') and
        // a secret without whitespace or control characters, so no header injection is
        // possible. A refused add is kept as a loud failure rather than a retry.
        if (!message.Headers.TryAddWithoutValidation(AuthorizationHeader, _authorization))
        {
            throw new InvalidOperationException(HeaderRefusedMessage);
        }
    }

    /// <summary>
    /// The address rendered without the token secret.
    /// </summary>
    public override string ToString()
    {
        // Only BaseAddress and the placeholder are formatted. _authorization never reaches this
        // text, so logging the endpoint leaves the secret out.
        return string.Format(CultureInfo.InvariantCulture, DescriptionFormat, BaseAddress, RedactedSecret);
    }

    // The header the header-mode API token travels in.
    private const string AuthorizationHeader = "Authorization";

    // The header value's leading word for API token authentication.
    private const string TokenPrefix = "PVEAPIToken=";

    // Separates a token's identifier from its secret within the header value.
    private const char SecretSeparator = '=';

    // Separates a token's user from its realm, and its name from its user, within a token
    // identifier.
    private const char RealmSeparator = '@';
    private const char TokenNameSeparator = '!';

    // Refusing to build the header is a programming error rather than a wire condition.
    private const string HeaderRefusedMessage = "The authorization header could not be added to the request.";

    // Whether a string is an API token identifier: "<user>@<realm>!<token name>", with
    // both separators after the first character so each part is non-empty. The grammar is
    // deliberately loose — the management API is the authority on which identifiers exist.
    private static bool IsTokenId(string? tokenId)
    {
        if (string.IsNullOrWhiteSpace(tokenId))
        {
            return false;
        }

        // IndexOf takes the first occurrence of each separator. For "user@pve!tok", realm is 4 and
        // name is 8, so all three tests pass. "a@b!" fails because '!' is the last character, and
        // "a!b@c!d" fails because its first '!' comes before '@'.
        int realm = tokenId.IndexOf(RealmSeparator);
        int name = tokenId.IndexOf(TokenNameSeparator);
        return realm > 0
            && name > realm + 1
            && name < tokenId.Length - 1
            // Whitespace and control characters are not legal inside a Proxmox user or token
            // name, and '=' would split the identifier from its secret in the header value.
            && tokenId.All(character => !char.IsWhiteSpace(character) && !char.IsControl(character) && character != SecretSeparator);
    }

    // Whether a string is an API token secret: non-empty, with no whitespace or control
    // characters, so it cannot end the header line or inject a header.
    private static bool IsSecret(string? secret)
    {
        // A whitespace-only secret passes the empty check but fails the character scan, so it is
        // rejected too.
        return !string.IsNullOrEmpty(secret)
            && secret.All(character => !char.IsWhiteSpace(character) && !char.IsControl(character));
    }
}
