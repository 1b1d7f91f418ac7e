/*
 * Immutable records that carry one iteration, with sender, target, room, content and counters,
 * plus optional attachment and option lists; being records, instances compare by value, though
 * list fields compare by reference.
 */
namespace DalnoNo.Shared;

/// <summary>
/// Describes an attachment by its metadata only, with no content bytes.
/// </summary>
public sealed record AttachmentInfo(Guid Id, string Name, string Mime, int Size);

/// <summary>
/// Id is a string, unlike the Guid ids used elsewhere.
/// </summary>
public sealed record IterationOption(string Id, string Label);

/// <summary>Api-facing iteration record.</summary>
public sealed record IterationDto(
    long Id,
    DateTimeOffset At,
    Guid? FromSessionId,
    string? FromName,
    string? FromOperator,
    Guid? ToSessionId,
    long? RoomId,
    string? RoomName,
    long? ReplyTo,
    string? Subject,
    string Content,
    IReadOnlyList<Guid> Mentions,
    string Kind = "message",
    DateTimeOffset? EditedAt = null,
    DateTimeOffset? DeletedAt = null,
    int Delivered = 0,
    int Acked = 0,
    IReadOnlyList<AttachmentInfo>? Attachments = null,
    IReadOnlyList<IterationOption>? Options = null,
    string? ChosenOptionId = null);
