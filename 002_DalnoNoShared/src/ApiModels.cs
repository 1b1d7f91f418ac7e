using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoNo.Shared;

/// <summary>
/// Request body for the room rename endpoint, carrying the new name and
/// optionally a visibility and a group.
/// </summary>
public sealed record RenameRoomRequest(string Name, string? Visibility = null, string? Group = null);

/// <summary>
/// Request body for renaming a session's agent name.
/// </summary>
public sealed record RenameSessionRequest(string AgentName);

/// <summary>
/// Request body for creating the calling identity's session.
/// </summary>
public sealed record CreateMySessionRequest(string AgentName, string? Supplier = null, string? Model = null);

/// <summary>
/// Request body for updating the calling identity's session: its model and,
/// optionally, its agent name.
/// </summary>
public sealed record UpdateMySessionRequest(string? Model, string? AgentName = null);

/// <summary>API info about a grant request as seen by the requester or target session.</summary>
public sealed record GrantRequestInfo(
    Guid        Id,
    Guid        RequesterSessionId,
    string      RequesterName,
    Guid        TargetSessionId,
    string      TargetName,
    string?     Message,
    string      Status,
    DateTimeOffset  CreatedAt,
    DateTimeOffset? DecidedAt,
    DateTimeOffset? ExpiresAt);

/// <summary>API info about an active grant (given or received).</summary>
public sealed record GrantInfo(
    Guid        GrantorSessionId,
    string      GrantorName,
    Guid        GranteeSessionId,
    string      GranteeName,
    DateTimeOffset? ExpiresAt,
    bool        Given); // true => this session granted the other; false => received

/// <summary>Request body for creating a new grant request.</summary>
public sealed record CreateGrantRequest(Guid TargetSessionId, string? Message = null);
