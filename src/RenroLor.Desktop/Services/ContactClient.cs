/*
 * Sends JSON POST requests to a configured Contact Us server, either to submit a message or bug
 * report or to list past messages. Every outcome becomes a ContactResult instead of an exception.
 * SendAsync and ListAsync build the request body, and both go through PostAsync. PostAsync turns
 * the reply's "messages" array into ContactMessage records through ContactMessage.From and drops
 * entries that are not JSON objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RenroLor.Desktop.Services;

/// One message from Contact Us history.
internal sealed record ContactMessage(long Id, string Kind, string Text, DateTimeOffset Sent, string? Reply, DateTimeOffset? Replied)
{
    /// <summary>
    /// Missing or malformed fields fall back to defaults: id 0, kind "message", empty text and a
    /// sent time of the Unix epoch. An empty reply string becomes null, and a node that is not an
    /// object gives null.
    /// </summary>
    public static ContactMessage? From(JsonNode? n)
        => n is JsonObject
            ? new ContactMessage(
                (n["id"] as JsonValue)?.TryGetValue(out long id) == true ? id : 0,
                n["kind"]?.GetValue<string>() ?? "message",
                n["text"]?.GetValue<string>() ?? "",
                TimeOf(n["created"]) ?? DateTimeOffset.UnixEpoch,
                (n["reply"] as JsonValue)?.TryGetValue(out string? r) == true && r!.Length > 0 ? r : null,
                TimeOf(n["replied"]))
            : null;

    /// <summary>
    /// Reads Unix milliseconds, so 1000 gives one second after the epoch, while zero, negative,
    /// non-integer or string values give null.
    /// </summary>
    internal static DateTimeOffset? TimeOf(JsonNode? t)
        => (t as JsonValue)?.TryGetValue(out long ms) == true && ms > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : null;
}

/// One reply from the Contact Us service.
internal sealed record ContactResult(bool Ok, string Message, IReadOnlyList<ContactMessage> Messages);

/// <summary>Talks to RenroLor's online Contact Us service.</summary>
internal sealed class ContactClient
{
    /// <summary>
    /// Used by every instance created without its own HttpClient; each request times out after 20
    /// seconds.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly string _server;

    public const string Message = "message";
    public const string Bug = "bug";

    public ContactClient(string server, HttpClient? http = null)
    {
        _http = http ?? Shared;
        // Trailing slashes are trimmed so appending a path such as "/v1/contact" leaves a single
        // slash between the two parts.
        _server = server.TrimEnd('/');
    }

    public Task<ContactResult> SendAsync(string key, string device, string kind, string text, string name, CancellationToken cancel = default)
        => PostAsync("/v1/contact", new JsonObject
        {
            ["key"] = key,
            ["device"] = device,
            ["kind"] = kind, // message or bug
            ["text"] = text,
            ["name"] = name,
        }, cancel);

    public Task<ContactResult> ListAsync(string key, string device, CancellationToken cancel = default)
        => PostAsync("/v1/contact/list", new JsonObject
        {
            ["key"] = key,
            ["device"] = device,
        }, cancel);

    private async Task<ContactResult> PostAsync(string path, JsonObject body, CancellationToken cancel)
    {
        // An empty address makes no request at all.
        if (_server.Length == 0)
            return new ContactResult(false, "No online service is set. Add its address in Settings > Online.", Array.Empty<ContactMessage>());
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _http.PostAsync(_server + path, content, cancel);
            string text = await response.Content.ReadAsStringAsync(cancel);
            // An empty body parses to null, so an error status without text falls back to
            // reporting the numeric code, for example 503.
            JsonNode? reply = text.Length > 0 ? JsonNode.Parse(text) : null;
            if (!response.IsSuccessStatusCode)
                return new ContactResult(false,
                    reply?["error"]?.GetValue<string>() ?? $"The online service answered {(int)response.StatusCode}.",
                    Array.Empty<ContactMessage>());
            // A successful reply without a "messages" array yields an empty list.
            var list = (reply?["messages"] as JsonArray) ?? new JsonArray();
            var messages = list.Select(ContactMessage.From).OfType<ContactMessage>().ToList();
            return new ContactResult(true, "", messages);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Network errors and timeouts or cancellation give this message. So do bad JSON and an
            // InvalidOperationException, such as one from an "error" field that is not a string.
            // Other exceptions propagate.
            return new ContactResult(false, "Couldn't reach RenroLor's online service. Try again in a minute.", Array.Empty<ContactMessage>());
        }
    }
}
