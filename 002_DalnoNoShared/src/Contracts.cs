using System;
using System.Text.Json.Serialization;

namespace DalnoNo.Shared;

/// <summary>
/// Minutes is optional and defaults to null when omitted, so a request carrying only Approve still
/// binds.
/// </summary>
public sealed record DecideGrantRequest(bool Approve, int? Minutes = null);
public sealed record EditIterationRequest(string Content);

public sealed record CreateSessionRequest(
    long OperatorId,
    string Supplier,
    string AgentName,
    string? HostName = null,
    string? ExternalAgentId = null,
    long? OwnerUserId = null);

public sealed record CreatedSession(SessionInfo Session, string Token);

/// <summary>
/// Visibility is a free string, not an enum; omitted values become "private".
/// </summary>
public sealed record CreateRoomRequest(string Name, string Visibility = "private");
/// <summary>
/// Notify defaults to "mentions" when the client leaves it out.
/// </summary>
public sealed record JoinRoomRequest(Guid SessionId, string Notify = "mentions");
public sealed record FavoriteRequest(string Kind, string TargetId);
public sealed record GrantRequest(Guid GrantorSessionId, Guid GranteeSessionId);

public sealed record CreateOperatorRequest(string Name);

/// <summary>
/// Body of a send: exactly one of Room and To addresses it. Options make it a question;
/// ChosenOptionId answers one, and ReplyTo threads it under an earlier iteration.
/// </summary>
public sealed record SendIterationRequest(
    string Content,
    long? Room = null,
    Guid? To = null,
    IReadOnlyList<Guid>? Mentions = null,
    long? ReplyTo = null,
    IReadOnlyList<IterationOption>? Options = null,
    string? ChosenOptionId = null);

/// <summary>
/// The new iteration's id and how many sessions it was delivered to.
/// </summary>
public sealed record SendIterationResponse(long Id, int Recipients);
