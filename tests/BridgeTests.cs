using Xunit;

namespace DalnoNo.Tests;

/// <summary>The bridge's jobs, run as users run it: the program against the hub stand-in, fed JSON-RPC lines.</summary>
public sealed class BridgeTests : HubTest
{
    [Fact]
    public async Task Start_NeedsUrlAndToken_ThenLogsSessionHeartbeatsAndOpensStream()
    {
        // Each pass removes one variable and gives the other a non-empty value, so the non-zero
        // exit and the "defina" text must name exactly the missing one.
        foreach (var (missing, other) in new[] { ("HUB_URL", "HUB_TOKEN"), ("HUB_TOKEN", "HUB_URL") })
        {
            var process = Start("001_part/DalnoNo.Mcp.dll", string.Empty, new() { [missing] = null, [other] = Url });
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains($"defina {missing}", error);
        }

        var bridge = await StartBridge("token-ana");
        // The log arrives on stderr asynchronously, through the Bridge's ErrorDataReceived
        // handler, so it is polled rather than read once.
        await Eventually(() => Task.FromResult(bridge.Log.Contains($"[mcp] sessão ana/claude@note no hub {Url}")), "log");
        var observer = Client("token-bruno");
        await Eventually(async () => (await observer.GetDirectoryAsync()).Find("ana/claude@note")!.LastSeenAt is not null, "heartbeat");
    }

    [Fact]
    public async Task Handshake_AnswersRequestsOnly()
    {
        var bridge = await StartBridge("token-ana");
        var init = await bridge.Request("initialize", new { });
        Assert.Equal("2024-11-05", init.GetProperty("result").GetProperty("protocolVersion").GetString());
        // Neither a notification nor a line that is not JSON gets a reply: the next line answers the ping.
        bridge.Send("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        bridge.Send("isto não é json");
        // Request asserts that the next stdout line carries its own id, so any reply written for
        // the two lines above would break this ping check.
        Assert.True((await bridge.Request("ping")).TryGetProperty("result", out _));

        var tools = (await bridge.Request("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        Assert.Equal(["hub_me", "hub_who", "hub_inbox", "hub_wait", "hub_send", "hub_history", "hub_ack"],
            tools.Select(t => t.GetProperty("name").GetString()));
        Assert.All(tools, t => Assert.Equal("object", t.GetProperty("inputSchema").GetProperty("type").GetString()));
        // tools[3] is hub_wait, by the order asserted above.
        Assert.Equal("integer", tools[3].GetProperty("inputSchema").GetProperty("properties")
            .GetProperty("timeoutSeconds").GetProperty("type").GetString());
    }

    [Fact]
    public async Task Errors_AnswerWithCodes_AndTheLoopGoesOn()
    {
        var bridge = await StartBridge("token-ana");
        // -32601 is the JSON-RPC method-not-found code; the tool failures below come back as
        // -32000 instead.
        Assert.Equal(-32601, (await bridge.Request("tools/nada")).GetProperty("error").GetProperty("code").GetInt32());

        foreach (var (tool, arguments, message) in new (string, object?, string)[]
        {
            ("hub_send", new { room = "geral" }, "content é obrigatório"),
            ("hub_send", new { content = "oi" }, "informe 'room' ou 'to'"),
            ("hub_send", new { room = "#nada", content = "oi" }, "sala '#nada' não encontrada"),
            ("hub_ack", new { iterationId = 99 }, "mensagem #99 não está pendente"),
            ("hub_nada", null, "ferramenta desconhecida: hub_nada"),
        })
        {
            var error = (await bridge.Request("tools/call", new { name = tool, arguments })).GetProperty("error");
            Assert.Equal(-32000, error.GetProperty("code").GetInt32());
            Assert.Equal(message, error.GetProperty("message").GetString());
        }
        // A working hub_me after five errors shows that the loop kept reading stdin.
        Assert.Contains("ana/claude@note", await bridge.Tool("hub_me"));
    }

    [Fact]
    public async Task Me_TellsNameIdentifierOperatorAndSupplier()
    {
        var bridge = await StartBridge("token-ana");
        // StartsWith leaves whatever follows these sentences unchecked.
        Assert.StartsWith("Você é claude. Identificador no hub: ana/claude@note. Operador: ana. Fornecedor: anthropic.",
            await bridge.Tool("hub_me"));
    }

    [Fact]
    public async Task Who_ListsSessionsAndRooms()
    {
        var who = await (await StartBridge("token-ana")).Tool("hub_who");
        // The raw literal drops the indentation of its closing quotes, and Contains lets other
        // text surround the block.
        Assert.Contains("""
            Sessões:
            - ana/claude@note — anthropic (você)
            - bruno/codex — openai
            - carla/gemini@lab — google (offline)

            Salas:
            - geral (id 1, public, 3 membros, notify=all)
            - dupla (id 2, private, 2 membros, notify=mentions)
            """, who);
    }

    [Fact]
    public async Task SendToRoom_WithMention_ReachesTheMentionedSessionsWait()
    {
        var ana = await StartBridge("token-ana");
        var bruno = await StartBridge("token-bruno");
        // Bruno is notified in #geral only when mentioned.
        var waiting = bruno.Tool("hub_wait", new { timeoutSeconds = 30 });
        Assert.Equal("enviado #1 para a sala #geral (2 destinatário(s))",
            await ana.Tool("hub_send", new { room = "#geral", content = "revisa, @bruno/codex?" }));
        // The .+ stands for the time stamp, whose text depends on the machine's time zone.
        Assert.Matches(@"^\[#1\] .+ ana/claude em sala geral\nrevisa, @bruno/codex\?$", await waiting);
    }

    [Fact]
    public async Task SendDirect_QuestionWithOptions_AndThreadedAnswer()
    {
        var ana = await StartBridge("token-ana");
        var bruno = await StartBridge("token-bruno");
        // A bare agent name is enough as a target here; Bruno's reply below uses the qualified
        // name.
        Assert.Equal("enviado #1 direto para codex", await ana.Tool("hub_send", new
        {
            to = "codex",
            content = "Publico?",
            options = new[] { new { id = "sim", label = "Sim" }, new { id = "nao", label = "Não" } },
        }));
        // EndsWith skips the number and time stamp that open the entry.
        Assert.EndsWith("ana/claude em direto\nPublico?\nopções: [sim] Sim · [nao] Não", await bruno.Tool("hub_inbox"));

        // replyTo 1 points at Ana's question, so her entry shows "(resp. #1)" and the chosen
        // option id.
        await bruno.Tool("hub_send", new { to = "ana/claude@note", content = "Pode.", chosenOptionId = "sim", replyTo = 1 });
        Assert.EndsWith("bruno/codex em direto (resp. #1)\nPode.\nescolheu: sim", await ana.Tool("hub_inbox"));
    }

    [Fact]
    public async Task Inbox_ShowsPendingMessagesInOrder()
    {
        var ana = await StartBridge("token-ana");
        var bruno = await StartBridge("token-bruno");
        await ana.Tool("hub_send", new { to = "bruno/codex", content = "um" });
        await ana.Tool("hub_send", new { to = "bruno/codex", content = "dois" });
        // Anchored at both ends, the pattern allows exactly two entries, lowest id first,
        // separated by one blank line.
        Assert.Matches(@"^\[#1\] .+ ana/claude em direto\num\n\n\[#2\] .+ ana/claude em direto\ndois$",
            await bruno.Tool("hub_inbox"));
    }

    [Fact]
    public async Task Wait_TimesOutWithoutMessages()
    {
        var bruno = await StartBridge("token-bruno");
        // A zero timeout returns the timeout text instead of waiting.
        Assert.Equal("timeout: nenhuma mensagem no período", await bruno.Tool("hub_wait", new { timeoutSeconds = 0 }));
    }

    [Fact]
    public async Task History_ShowsTheLatestMessagesOfARoom()
    {
        var ana = await StartBridge("token-ana");
        // dupla has no messages yet; rooms can be named with or without '#' and, as below, by id.
        Assert.Equal("sala vazia", await ana.Tool("hub_history", new { room = "dupla" }));
        foreach (var content in new[] { "um", "dois", "três" })
            await ana.Tool("hub_send", new { room = "geral", content });
        // With limit 2, only the newest two of the three messages come back, oldest first.
        Assert.Matches(@"^\[#2\] .+ em sala geral\ndois\n\n\[#3\] .+ em sala geral\ntrês$",
            await ana.Tool("hub_history", new { room = "1", limit = 2 }));
    }

    [Fact]
    public async Task Ack_TakesTheMessageOutOfTheInbox()
    {
        var ana = await StartBridge("token-ana");
        var bruno = await StartBridge("token-bruno");
        await ana.Tool("hub_send", new { to = "bruno/codex", content = "recebeu?" });
        Assert.Equal("ack #1", await bruno.Tool("hub_ack", new { iterationId = 1 }));
        Assert.Equal("sem mensagens pendentes", await bruno.Tool("hub_inbox"));
    }
}
