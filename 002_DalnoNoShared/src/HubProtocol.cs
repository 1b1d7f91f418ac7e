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
