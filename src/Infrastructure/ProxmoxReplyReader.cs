using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Dtos;

using System;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;

/// <summary>
/// Reads the JSON answer Proxmox wraps in a <c>data</c> member into the raw wire DTOs.
/// </summary>
/// <exception cref="ProxmoxApiException">The answer holds no <c>data</c> member.</exception>
internal static class ProxmoxReplyReader
{
    /// <summary>
    /// Thrown only for a value kind outside the ones the switches name.
    /// </summary>
    private const string UnknownKindMessage = "The JSON value is of a kind the reader does not know.";

    /// <summary>Reads one reply.</summary>
    /// <param name="operation">The operation name an error is prefixed with.</param>
    /// <param name="httpStatus">The HTTP status the answer came back with.</param>
    /// <param name="body">The reply body.</param>
    /// <returns>The reply.</returns>
    public static ProxmoxReplyWire Read(string operation, int httpStatus, string body)
    {
        JsonDocument document;
        try
        {
            // Only malformed JSON is turned into a ProxmoxApiException. The body itself is kept
            // out of the message.
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new ProxmoxApiException(operation, httpStatus, ProxmoxProblems.NotJson);
        }

        // Every kept value is copied into strings before the document is disposed, so the returned
        // reply holds no JsonElement.
        using (document)
        {
            JsonElement root = document.RootElement;
            // A data member that is present but null passes this check and reads as an empty
            // reply.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(ProxmoxFields.Data, out JsonElement data))
            {
                throw new ProxmoxApiException(operation, httpStatus, ProxmoxProblems.NotTheApi);
            }

            // A string keeps its text and a number keeps its raw text unchanged, for example
            // "1.50". True, false and null carry nothing, so a true reply reads the same as a null
            // one.
            return data.ValueKind switch
            {
                JsonValueKind.Object => new ProxmoxReplyWire(httpStatus, null, ReadObject(data), []),
                JsonValueKind.Array => new ProxmoxReplyWire(httpStatus, null, null, ReadItems(data)),
                JsonValueKind.String => new ProxmoxReplyWire(
                    httpStatus,
                    data.GetString(),
                    null,
                    []),
                JsonValueKind.Number => new ProxmoxReplyWire(
                    httpStatus,
                    data.GetRawText(),
                    null,
                    []),
                JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null =>
                    new ProxmoxReplyWire(httpStatus, null, null, []),
                _ => throw new InvalidOperationException(UnknownKindMessage)
            };
        }
    }

    /// <summary>Reads one JSON object's flat scalar members into a wire object.</summary>
    /// <param name="element">The object element.</param>
    /// <returns>The wire object.</returns>
    private static ProxmoxObjectWire ReadObject(JsonElement element)
    {
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            string? text = ScalarText(property.Value);
            if (text is not null)
            {
                // A repeated property name keeps its last value. Nested and null members are left
                // out, as if absent.
                fields[property.Name] = text;
            }
        }

        return new ProxmoxObjectWire(fields);
    }

    /// <summary>Reads a reply array, keeping the objects and skipping anything else.</summary>
    /// <param name="array">The array element.</param>
    /// <returns>The kept items.</returns>
    private static List<ProxmoxObjectWire> ReadItems(JsonElement array)
    {
        List<ProxmoxObjectWire> items = [];
        foreach (JsonElement item in array.EnumerateArray())
        {
            // Items that are not objects are skipped silently, so an array of strings yields an
            // empty list.
            if (item.ValueKind == JsonValueKind.Object)
            {
                items.Add(ReadObject(item));
            }
        }

        return items;
    }

    /// <summary>Reads one JSON value's raw text, <see langword="null"/> for a nested value or null.</summary>
    /// <param name="value">The value.</param>
    /// <returns>The text, or <see langword="null"/>.</returns>
    private static string? ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => ProxmoxFields.True,
        JsonValueKind.False => ProxmoxFields.False,
        JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null => null,
        _ => throw new InvalidOperationException(UnknownKindMessage)
    };
}
