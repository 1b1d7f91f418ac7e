/*
 * Runs a line-delimited JSON-RPC server on standard input and output that exposes a chat hub as
 * MCP tools. It reads HUB_URL and HUB_TOKEN and fetches this session's identity once. It then
 * starts a Waiter that keeps the hub event stream open in the background while the main loop
 * parses each stdin line. Initialize, ping, tools/list and tools/call requests each get exactly
 * one response line. Tool calls go through CallToolAsync, which resolves room and session names
 * against a fresh directory snapshot before calling HubClient. Diagnostics go to stderr because
 * stdout carries only protocol messages.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DalnoNo.Shared;

// UTF-8 on both streams lets the Portuguese text with accents in requests and replies pass through
// unchanged.
Console.InputEncoding = System.Text.Encoding.UTF8;
Console.OutputEncoding = System.Text.Encoding.UTF8;

// A missing variable throws at startup, before any request is read.
var hubUrl = Environment.GetEnvironmentVariable("HUB_URL") ?? throw new InvalidOperationException("defina HUB_URL");
var hubToken = Environment.GetEnvironmentVariable("HUB_TOKEN") ?? throw new InvalidOperationException("defina HUB_TOKEN");

using var client = new HubClient(new Uri(hubUrl), hubToken);

// The identity is fetched once and reused by hub_who and hub_me for the whole process lifetime.
var me = await client.MeAsync();
Console.Error.WriteLine($"[mcp] sessão {me.QualifiedName} no hub {hubUrl}");

// The Waiter is created before the loop so hub events arriving while other requests are handled
// are already buffered for hub_wait.
var inbox = new Waiter(client);

string? line;
// The loop ends only when stdin closes (ReadLine returns null); the waiter is disposed after that.
while ((line = Console.In.ReadLine()) is not null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;

    JsonDocument doc;
    // An unparseable line is skipped without any reply, since no id can be read from it.
    try { doc = JsonDocument.Parse(line); }
    catch (JsonException) { continue; }

    using (doc)
    {
        var root = doc.RootElement;
        var hasId = root.TryGetProperty("id", out var id);
        string? method = root.TryGetProperty("method", out var methodProp) ? methodProp.GetString() : null;

        // Messages with no id, and messages with an id but no method, get no reply.
        if (!hasId || method is null)
        {
            // Notificação (sem id): nada a responder.
            continue;
        }

        try
        {
            switch (method)
            {
                case "initialize":
                    // The protocol version is fixed and does not depend on what the client sends.
                    WriteResponse(id, new
                    {
                        protocolVersion = "2024-11-05",
                        capabilities = new { tools = new { } },
                        serverInfo = new { name = "neptait-hub", version = "1.0.0" },
                    });
                    break;

                case "ping":
                    WriteResponse(id, new { });
                    break;

                case "tools/list":
                    WriteResponse(id, new { tools = BuildToolList() });
                    break;

                case "tools/call":
                {
                    // GetProperty throws when params or name is missing; the outer catch turns
                    // that into a -32000 error reply.
                    var call = root.GetProperty("params");
                    var name = call.GetProperty("name").GetString() ?? string.Empty;
                    // With no arguments, toolArgs is a default JsonElement whose ValueKind is
                    // Undefined, so every argument helper treats it as empty.
                    var toolArgs = call.TryGetProperty("arguments", out var a) ? a : default;
                    // Every tool result, success or not, is wrapped as a single text content item.
                    var text = await CallToolAsync(name, toolArgs);
                    WriteResponse(id, new
                    {
                        content = new[] { new { type = "text", text } },
                    });
                    break;
                }

                default:
                    WriteErrorResponse(id, -32601, $"método não suportado: {method}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure inside one request becomes an error reply for that id, and the loop
            // keeps reading.
            WriteErrorResponse(id, -32000, ex.Message);
        }
    }
}

await inbox.DisposeAsync();
return 0;

// Each case returns the text shown to the model; InvalidOperationException is used for bad or
// missing arguments and reaches the caller as an error reply.
async Task<string> CallToolAsync(string name, JsonElement toolArgs)
{
    switch (name)
    {
        case "hub_who":
        {
            var directory = await client.GetDirectoryAsync();
            var lines = new List<string>
            {
                $"Você é {me.AgentName} (identificador {me.QualifiedName}; " +
                "use o identificador só para endereçar).",
                string.Empty,
                "Sessões:",
            };
            foreach (var s in directory.Sessions)
            {
                // Your own session is marked "(você)" even if disabled; other disabled sessions
                // are marked "(offline)".
                var mark = s.Id == me.Id ? " (você)" : s.Enabled ? "" : " (offline)";
                lines.Add($"- {s.QualifiedName} — {s.Supplier}{mark}");
            }
            lines.Add(string.Empty);
            lines.Add("Salas:");
            foreach (var r in directory.Rooms)
            {
                lines.Add($"- {r.Name} (id {r.Id}, {r.Visibility}, {r.Members} membros, notify={r.Notify})");
            }
            return string.Join('\n', lines);
        }

        case "hub_me":
            return $"Você é {me.AgentName}. Identificador no hub: {me.QualifiedName}. " +
                   $"Operador: {me.Operator}. Fornecedor: {me.Supplier}. " +
                   "Apresente-se pelo nome; o identificador serve para menção e endereçamento.";

        case "hub_inbox":
        {
            var pending = await client.GetInboxAsync();
            // Asks the hub for pending messages directly and does not touch the Waiter's buffered
            // queue.
            return pending.Count == 0 ? "sem mensagens pendentes" : FormatMessages(pending);
        }

        case "hub_wait":
        {
            // A missing or non-numeric timeout becomes 60; the clamp turns 0 into 1 and 900 into
            // 300.
            var seconds = GetIntArgument(toolArgs, "timeoutSeconds") ?? 60;
            // CancellationToken.None means only the timeout can end the wait.
            var messages = await inbox.WaitAsync(Math.Clamp(seconds, 1, 300), CancellationToken.None);
            return messages.Count == 0 ? "timeout: nenhuma mensagem no período" : FormatMessages(messages);
        }

        case "hub_send":
        {
            var content = GetStringArgument(toolArgs, "content") ?? throw new InvalidOperationException("content é obrigatório");
            // The directory is fetched on each send to resolve names and detect mentions.
            var directory = await client.GetDirectoryAsync();
            var replyTo = GetIntArgument(toolArgs, "replyTo");
            var options = ParseIterationOptions(toolArgs);
            var chosen = GetStringArgument(toolArgs, "chosenOptionId");

            var room = GetStringArgument(toolArgs, "room");
            // Room takes precedence: when both room and to are given, to is ignored.
            if (room is not null)
            {
                var roomId = ResolveRoomId(directory, room)
                    ?? throw new InvalidOperationException($"sala '{room}' não encontrada");
                // Mentions are computed only for room messages; direct sends carry none.
                var sent = await client.SendAsync(new SendIterationRequest(Room: roomId, Content: content,
                    Mentions: FindMentionedSessionIds(directory, content), ReplyTo: replyTo, Options: options,
                    ChosenOptionId: chosen));
                return $"enviado #{sent.Id} para a sala {room} ({sent.Recipients} destinatário(s))";
            }

            var to = GetStringArgument(toolArgs, "to");
            if (to is not null)
            {
                var toId = ResolveSessionId(directory, to)
                    ?? throw new InvalidOperationException($"sessão '{to}' não encontrada");
                var sent = await client.SendAsync(new SendIterationRequest(To: toId, Content: content,
                    ReplyTo: replyTo, Options: options, ChosenOptionId: chosen));
                return $"enviado #{sent.Id} direto para {to}";
            }

            throw new InvalidOperationException("informe 'room' ou 'to'");
        }

        case "hub_history":
        {
            var roomArg = GetStringArgument(toolArgs, "room") ?? throw new InvalidOperationException("room é obrigatório");
            var directory = await client.GetDirectoryAsync();
            var roomId = ResolveRoomId(directory, roomArg)
                ?? throw new InvalidOperationException($"sala '{roomArg}' não encontrada");
            // The limit defaults to 20 and is clamped to 1..200, so 500 becomes 200.
            var limit = Math.Clamp(GetIntArgument(toolArgs, "limit") ?? 20, 1, 200);
            var history = await client.GetHistoryAsync(roomId, 0, limit);
            return history.Count == 0 ? "sala vazia" : FormatMessages(history);
        }

        case "hub_ack":
        {
            // iterationId must be a JSON number that fits in an int.
            var iterationId = GetIntArgument(toolArgs, "iterationId")
                ?? throw new InvalidOperationException("iterationId é obrigatório");
            await client.AckAsync(iterationId);
            return $"ack #{iterationId}";
        }

        default:
            throw new InvalidOperationException($"ferramenta desconhecida: {name}");
    }
}

string FormatMessages(IReadOnlyList<IterationDto> messages) => MessageFormat.Format(messages, hubUrl);

// Matches "@" plus each qualified name as a case-insensitive substring of the content, so "oi
// @Ana/bot@h1" mentions session "ana/bot@h1". Sessions with an empty Guid are never included.
static IReadOnlyList<Guid> FindMentionedSessionIds(DirectorySnapshot directory, string content)
    => directory.Sessions
        .Where(s => s.Id != Guid.Empty &&
            content.Contains("@" + s.QualifiedName, StringComparison.OrdinalIgnoreCase))
        .Select(s => s.Id)
        .ToArray();

// Sala ou direto aceitam nome ou id; nome de membro vira menção.
static Guid? ResolveSessionId(DirectorySnapshot directory, string value)
{
    // A value that parses as a GUID is returned as-is, without checking that the directory
    // contains it.
    if (Guid.TryParse(value, out var id)) return id;
    return directory.Find(value)?.Id;
}

static long? ResolveRoomId(DirectorySnapshot directory, string value)
{
    // A numeric value is taken as a room id directly. Otherwise a leading '#' is stripped and
    // names are compared ignoring case, so "#Geral" finds room "geral"; the first match wins.
    if (long.TryParse(value, out var id)) return id;
    var name = value.TrimStart('#');
    return directory.Rooms.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
}

// Returns null when args is not an object, when the property is missing, or when it is not a
// string, so a number passed for a text parameter counts as absent.
static string? GetStringArgument(JsonElement args, string name)
    => args.ValueKind == JsonValueKind.Object
       && args.TryGetProperty(name, out var prop)
       && prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;

// GetInt32 throws for fractional or out-of-range numbers such as 1.5, and the request then gets an
// error reply.
static int? GetIntArgument(JsonElement args, string name)
    => args.ValueKind == JsonValueKind.Object
       && args.TryGetProperty(name, out var prop)
       && prop.ValueKind == JsonValueKind.Number ? prop.GetInt32() : null;

// Entries that are not objects, or whose id or label is blank, are dropped; a non-string id or
// label makes GetString throw. If no entry survives, null is returned and the message is sent
// without options.
static IReadOnlyList<IterationOption>? ParseIterationOptions(JsonElement args)
{
    if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("options", out var prop)
        || prop.ValueKind != JsonValueKind.Array)
    {
        return null;
    }
    var list = new List<IterationOption>();
    foreach (var item in prop.EnumerateArray())
    {
        if (item.ValueKind != JsonValueKind.Object) continue;
        var id = item.TryGetProperty("id", out var i) ? i.GetString() : null;
        var label = item.TryGetProperty("label", out var l) ? l.GetString() : null;
        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(label))
        {
            list.Add(new IterationOption(id, label));
        }
    }
    return list.Count > 0 ? list : null;
}

// ---- JSON-RPC / MCP ----

static JsonArray BuildToolList() =>
[
    BuildToolDefinition("hub_me", "Diz quem você é no hub: nome, identificador, operador.", new JsonObject()),
    BuildToolDefinition("hub_who", "Lista as sessões e salas do hub. Comece por aqui.", new JsonObject()),
    BuildToolDefinition("hub_inbox", "Mensagens pendentes para você, sem bloquear.", new JsonObject()),
    BuildToolDefinition("hub_wait", "Bloqueia até chegar mensagem (não gasta token esperando).",
        BuildObjectSchema(("timeoutSeconds", "integer", "segundos de espera, 1 a 300 (padrão 60)"))),
    BuildToolDefinition("hub_send", "Envia mensagem para uma sala ou direto para uma sessão. Com 'options', vira pergunta com botões.",
        BuildSendSchema()),
    BuildToolDefinition("hub_history", "Últimas mensagens de uma sala.",
        BuildObjectSchema(("room", "string", "nome ou id da sala"), ("limit", "integer", "quantidade, 1 a 200"))),
    BuildToolDefinition("hub_ack", "Confirma o recebimento de uma mensagem.",
        BuildObjectSchema(("iterationId", "integer", "id da mensagem"))),
];

// The schema lists properties but no required array, so every parameter is optional in the schema
// even where CallToolAsync demands it.
static JsonObject BuildToolDefinition(string name, string description, JsonObject properties) => new()
{
    ["name"] = name,
    ["description"] = description,
    ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = properties },
};

static JsonObject BuildSendSchema()
{
    var props = BuildObjectSchema(
        ("content", "string", "texto da mensagem"),
        ("room", "string", "nome ou id da sala"),
        ("to", "string", "operador/agente@host ou id da sessão"),
        ("replyTo", "integer", "id da mensagem respondida"),
        ("options", "array", "pergunta com opções: [{id, label}] — 2 a 10, id até 40 em "
                             + "[A-Za-z0-9_-] e label até 120"),
        ("chosenOptionId", "string", "ao responder uma pergunta, o id da opção marcada"));
    // Adds an item schema to the "options" entry built above; the count and length limits in its
    // description are not checked anywhere here.
    props["options"]!.AsObject()["items"] = new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["id"] = new JsonObject { ["type"] = "string" },
            ["label"] = new JsonObject { ["type"] = "string" },
        },
        ["required"] = new JsonArray("id", "label"),
    };
    return props;
}

// Each tuple becomes a property with its type and description; a repeated name overwrites the
// earlier one.
static JsonObject BuildObjectSchema(params (string Name, string Type, string Description)[] items)
{
    var props = new JsonObject();
    foreach (var (name, type, description) in items)
    {
        props[name] = new JsonObject { ["type"] = type, ["description"] = description };
    }
    return props;
}

// The id is re-parsed from its raw text so the reply echoes it with its original JSON type, number
// or string. The flush after each line sends the response immediately.
static void WriteResponse(JsonElement id, object result)
{
    var response = new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = JsonNode.Parse(id.GetRawText()),
        ["result"] = JsonSerializer.SerializeToNode(result),
    };
    Console.Out.WriteLine(response.ToJsonString());
    Console.Out.Flush();
}

// Same framing as WriteResponse, with an error object instead of a result.
static void WriteErrorResponse(JsonElement id, int code, string message)
{
    var response = new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = JsonNode.Parse(id.GetRawText()),
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };
    Console.Out.WriteLine(response.ToJsonString());
    Console.Out.Flush();
}

// Keeps the hub's event stream open and holds arrivals so hub_wait can block
// without burning tokens.
sealed class Waiter : IAsyncDisposable
{
    private readonly HubClient _client;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded, so arriving messages queue without limit until a hub_wait drains them.
    /// </summary>
    private readonly Channel<IterationDto> _channel = Channel.CreateUnbounded<IterationDto>();

    public Waiter(HubClient client)
    {
        _client = client;
        // The pump runs on the thread pool and its task is not kept; only cancelling _cts stops
        // it.
        _ = Task.Run(PumpAsync);
    }

    private async Task PumpAsync()
    {
        // The heartbeat loop runs alongside the pump and shares the same cancellation token.
        _ = Task.Run(HeartbeatAsync);

        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Events without an Iteration are dropped; only message iterations are queued.
                await foreach (var evt in _client.StreamAsync(_cts.Token))
                {
                    var iteration = evt.Iteration;
                    if (iteration is not null)
                    {
                        _channel.Writer.TryWrite(iteration);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the pump. Any other error logs, waits 2 seconds and
                // reconnects, and cancellation during that delay also ends it.
                return;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[mcp] stream caiu: {ex.Message}; reconectando");
                try { await Task.Delay(2000, _cts.Token); }
                catch { return; }
            }
        }
    }

    private async Task HeartbeatAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // Sends a heartbeat every 60 seconds. Failures other than cancellation are ignored
            // until the next cycle.
            try { await _client.HeartbeatAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch { /* falha ignorada; tenta de novo no próximo ciclo */ }

            try { await Task.Delay(TimeSpan.FromSeconds(60), _cts.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Blocks for the first message up to the given seconds, then drains whatever is already queued
    /// without waiting again. With 3 messages queued it returns all 3 at once; if none arrive
    /// before the timeout, it returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<IterationDto>> WaitAsync(int seconds, CancellationToken ct)
    {
        var result = new List<IterationDto>();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            result.Add(await _channel.Reader.ReadAsync(timeout.Token));
            while (_channel.Reader.TryRead(out var more))
            {
                result.Add(more);
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout ou encerramento: devolve o que chegou.
        }
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops both the pump and the heartbeat loop, and also ends any WaitAsync
        // currently blocked.
        await _cts.CancelAsync();
        _cts.Dispose();
    }
}
