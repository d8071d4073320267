// Stands in for the hosting panel's SDK: bounded HTTP calls for plug-ins.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What went wrong with a plug-in's HTTP call.</summary>
public enum PluginHttpFault
{
    Timeout,
    Transport,
    TooLarge,
    WrongHost,
}

/// <summary>A plug-in's HTTP call failed.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends a plug-in's requests with bounded waits and bounded answers.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request, waiting for the answer's headers no longer than the timeout.</summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan headersTimeout, CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(headersTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException error) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, error);
        }
        catch (HttpRequestException error)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, error);
        }
    }

    /// <summary>Reads the answer's body, stopping as soon as it passes the limit.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
            using var kept = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (kept.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                kept.Write(buffer, 0, read);
            }

            return kept.ToArray();
        }
        catch (OperationCanceledException error) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, error);
        }
        catch (IOException error)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, error);
        }
    }

    /// <summary>Refuses an answer whose final request went to another host than the base address's.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var host = response.RequestMessage?.RequestUri?.Host;
        if (!string.Equals(host, baseAddress.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.WrongHost);
        }
    }
}
