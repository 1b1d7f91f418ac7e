/*
 * Checks message formatting, quota arithmetic and directory lookup on plain values, with no hub or
 * processes.
 */
using DalnoNo.Shared;
using Xunit;

namespace DalnoNo.Tests;

/// <summary>The rules the jobs rest on, without processes.</summary>
public sealed class RulesTests
{
    [Fact]
    public void MessageFormat_KeepsOneLayout_AndEmptySectionsAddNothing()
    {
        var at = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        // The stamp is built from local time, the same way the formatter builds it, so the
        // expected text holds in any time zone.
        var stamp = at.ToLocalTime().ToString("dd/MM HH:mm:ss zzz");
        var file = Guid.NewGuid();
        // full fills every optional section and bare fills none, so the expected text shows each
        // section's layout, shows that bare adds only its header and content, and shows the blank
        // line between entries.
        var full = new IterationDto(7, at, null, "claude", "ana", null, 3, "geral", 5, null, "olá", [],
            Attachments: [new AttachmentInfo(file, "a.txt", "text/plain", 12)],
            Options: [new IterationOption("s", "Sim"), new IterationOption("n", "Não")], ChosenOptionId: "s");
        var bare = new IterationDto(8, at, null, "codex", "bruno", null, null, null, null, null, "oi", []);

        Assert.Equal(
            $"[#7] {stamp} ana/claude em sala geral (resp. #5)\nolá\nopções: [s] Sim · [n] Não\nescolheu: s\n" +
            $"anexo: a.txt (text/plain, 12 bytes) -> http://hub/v1/attachments/{file}\n\n" +
            $"[#8] {stamp} bruno/codex em direto\noi",
            MessageFormat.Format([full, bare], "http://hub"));
        // With a room id but no room name, the header falls back to the id.
        Assert.Equal($"[#8] {stamp} bruno/codex em sala 9\noi", MessageFormat.Uma(bare with { RoomId = 9 }, "http://hub"));
    }

    [Fact]
    public void SessionQuota_RemainingAndPercent_StayInBounds()
    {
        static (long? Remaining, int? Percent) Of(long? limit, long used)
        {
            var quota = new SessionQuota(limit, used, "ok", null);
            return (quota.Remaining, quota.Percent);
        }

        // No limit gives neither value, and limit 0 gives no percent. Use above the limit clamps
        // to 0 remaining and 100 percent, and 1 used of 3 gives 2 remaining and 33 percent.
        Assert.Equal((null, null), Of(null, 5));
        Assert.Null(Of(0, 5).Percent);
        Assert.Equal((0L, 100), Of(100, 130));
        Assert.Equal((2L, 33), Of(3, 1));
    }

    [Fact]
    public void DirectoryFind_TriesQualifiedNamesBeforeBareAgentNames()
    {
        static SessionInfo Session(string op, string agent) => new(Guid.NewGuid(), op, null, agent, null, null, null, true);
        var impostor = Session("x", "bruno/codex");
        var bruno = Session("bruno", "codex");
        var carla = Session("carla", "codex");
        var directory = new DirectorySnapshot([impostor, bruno, carla], []);

        // The impostor's agent name equals Bruno's qualified name, yet the qualified match wins.
        // "CODEX" matches agent names regardless of case and gives Bruno, who is listed before
        // Carla.
        Assert.Same(bruno, directory.Find("bruno/codex"));
        Assert.Same(bruno, directory.Find("CODEX"));
        Assert.Null(directory.Find("nada"));
    }
}
