using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DalnoNo.Shared;

/// <summary>
/// Iteration and Directory default to null, so a given event may carry either payload, both, or
/// neither.
/// </summary>
public sealed record HubStreamEvent(string Type, IterationDto? Iteration = null, DirectorySnapshot? Directory = null);
public sealed record HubError(string Code, string Message);
public sealed record ReadRoomRequest(long LastId);
/// <summary>
/// Unread is sent alongside each mention rather than derived by the client.
/// </summary>
public sealed record MentionItem(IterationDto Iteration, bool Unread);
public sealed record SetGroupRequest(string Group);
public sealed record PurgeSessionRequest(string ConfirmName);
public sealed record ResetPasswordWithTokenRequest(string Token, string NewPassword);

/// <summary>
/// One server-sent event: its name ("message" when the stream gave none, as SseParser reports it)
/// and its data lines joined.
/// </summary>
public sealed record SseFrame(string? Event, string Data);

/// <summary>
/// Reads a text/event-stream body as frames, handing on what the framework's SseParser parses.
/// </summary>
public static class Sse
{
    public static async IAsyncEnumerable<SseFrame> ReadAsync(Stream stream, [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var item in SseParser.Create(stream).EnumerateAsync(ct).ConfigureAwait(false))
            yield return new SseFrame(item.EventType, item.Data);
    }
}
