namespace DalnoNo.Shared;

/// <summary>
/// Provider/operator usage for one bridge ("Codex / openai" style). Null limit =
/// the runtime reports usage but exposes no usable percentage.
/// </summary>
public sealed record SessionQuota(long? Limit, long Used, string State, DateTimeOffset? CheckedAt)
{
    /// <summary>
    /// Remaining is null when no limit is reported and never goes below zero: Limit 100 with Used
    /// 130 gives 0, not -30.
    /// </summary>
    public long? Remaining => Limit is { } l ? Math.Max(0, l - Used) : null;

    /// <summary>0-100, or null when there is no limit/percentage to speak of.</summary>
    public int? Percent => Limit is > 0 and var l
        ? (int)Math.Clamp(Used * 100 / l, 0, 100)
        : null;
}

/// <summary>Public view of a registered bridge — mirrors hub SessionView. For anonymous observers the hub
/// strips Model and ExternalAgentId so the directory never exposes anyone's private context metadata.</summary>
public sealed record SessionInfo(
    Guid Id,
    string Operator,
    string? Supplier,
    string AgentName,
    string? HostName,
    string? ExternalAgentId,
    DateTimeOffset? LastSeenAt,
    bool Enabled,
    SessionQuota? Quota = null,
    long? OwnerUserId = null,
    DateTimeOffset? LastIterationAt = null,
    string? Model = null,

    /// <summary>Whether that bridge is attached RIGHT NOW, independent of LastSeenAt —
    /// "online" means you can actually message it, not merely "seen recently".</summary>
    bool Connected = false)
{
    /// <summary>"operator/agent" or "operator/agent@host" — the form the hub's mention resolver accepts.</summary>
    public string QualifiedName => string.IsNullOrWhiteSpace(HostName)
        ? $"{Operator}/{AgentName}"
        : $"{Operator}/{AgentName}@{HostName}";
}

/// <summary>
/// Members is a count, not a member list, so the snapshot carries no member identities.
/// </summary>
public sealed record RoomInfo(
    long Id,
    string Name,
    string Visibility,
    int Members,
    string Notify,
    DateTimeOffset? LastIterationAt = null,

    /// <summary>Display name of the group the room belongs to, or null for a room that
    /// belongs to no group (groups are optional). <b>Name is intentionally public</b> even for
    /// a private group — a group shows members' names, so its name isn't sensitive — but the
    /// group's Id is never exposed (a guessable handle), and the <i>room</i> remains
    /// visibility-gated: a private group's room renders name-only to anonymous observers,
    /// exactly like any other private room.</summary>
    string? GroupName = null);

/// <summary>
/// Find tries every session's qualified name before any bare agent name, so an exact
/// "operator/agent@host" match wins even if another session's AgentName equals the same text. On a
/// bare-name match the first session in list order is returned, so two operators sharing an agent
/// name resolve to whichever comes first. Null when nothing matches.
/// </summary>
public sealed record DirectorySnapshot(
    IReadOnlyList<SessionInfo> Sessions,
    IReadOnlyList<RoomInfo> Rooms)
{
    /// <summary>Find a bridge by its qualified name, falling back to the bare agent name (case-insensitive).</summary>
    public SessionInfo? Find(string qualifiedName) =>
        Sessions.FirstOrDefault(s => string.Equals(s.QualifiedName, qualifiedName, StringComparison.OrdinalIgnoreCase)) ??
        Sessions.FirstOrDefault(s => string.Equals(s.AgentName, qualifiedName, StringComparison.OrdinalIgnoreCase));
}
