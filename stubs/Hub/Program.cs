// Stand-in for the hub server, which is not in this repository. It keeps sessions, rooms and
// messages in memory, seeded from hub.json beside it (or the file given as --seed <path>), and
// serves only the routes HubClient calls. Start it with:
//   dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080
using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using DalnoNo.Shared;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var seedPath = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "hub.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), HubClient.Json)
    ?? throw new InvalidOperationException($"semente vazia: {seedPath}");

// One lock guards all state below; every handler holds it while it reads or changes anything.
var gate = new object();
var accounts = seed.Sessions.Select(s => new Account(
    new SessionInfo(Guid.NewGuid(), s.Operator, s.Supplier, s.AgentName, s.HostName, null, null, s.Enabled),
    s.Token, s.Password)).ToList();
var rooms = seed.Rooms.Select((r, i) => new Room(i + 1, r.Name, r.Visibility, r.Members.ToDictionary(
    m => accounts.Single(a => a.Info.QualifiedName == m.Session).Info.Id, m => m.Notify))).ToList();
var pending = new Dictionary<Guid, List<IterationDto>>();
var streams = new Dictionary<Guid, List<Channel<IterationDto>>>();
long lastId = 0;

// Every route but the health check needs a known bearer token; the caller rides in Items.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path != "/v1/healthz")
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        Account? caller;
        lock (gate) caller = accounts.Find(a => header == $"Bearer {a.Token}");
        if (caller is null)
        {
            await Refuse(401, "unauthorized", "token inválido").ExecuteAsync(ctx);
            return;
        }
        ctx.Items[nameof(Account)] = caller;
    }
    await next(ctx);
});

app.MapGet("/v1/healthz", () => true);

app.MapGet("/v1/me", (HttpContext ctx) => { lock (gate) return View(Caller(ctx)); });

app.MapPost("/v1/me/heartbeat", (HttpContext ctx) =>
{
    lock (gate)
    {
        var me = Caller(ctx);
        me.Info = me.Info with { LastSeenAt = DateTimeOffset.UtcNow };
    }
    return Results.NoContent();
});

app.MapPost("/v1/me/password", (HttpContext ctx, ChangePasswordRequest request) =>
{
    lock (gate)
    {
        var me = Caller(ctx);
        if (me.Password != request.CurrentPassword)
            return Refuse(400, "wrong_password", "senha atual incorreta");
        me.Password = request.NewPassword;
        return Results.NoContent();
    }
});

app.MapGet("/v1/directory", (HttpContext ctx) => { lock (gate) return Directory(Caller(ctx)); });

app.MapPost("/v1/iterations", (HttpContext ctx, SendIterationRequest request) =>
{
    lock (gate) return Send(Caller(ctx), request);
});

app.MapPost("/v1/iterations/{id:long}/ack", (HttpContext ctx, long id) =>
{
    lock (gate)
    {
        return pending.GetValueOrDefault(Caller(ctx).Info.Id)?.RemoveAll(i => i.Id == id) > 0
            ? Results.NoContent()
            : Refuse(404, "not_pending", $"mensagem #{id} não está pendente");
    }
});

app.MapGet("/v1/inbox", (HttpContext ctx) =>
{
    lock (gate) return pending.GetValueOrDefault(Caller(ctx).Info.Id)?.ToList() ?? [];
});

app.MapGet("/v1/rooms/{id:long}/iterations", (HttpContext ctx, long id, long after = 0, int limit = 50) =>
{
    lock (gate)
    {
        var room = rooms.Find(r => r.Id == id);
        if (room is null) return Refuse(404, "room_not_found", $"sala {id} não encontrada");
        if (!CanSee(room, Caller(ctx))) return Refuse(403, "forbidden", "sala privada");
        // After 0 asks for the latest page; otherwise the page that follows the given id.
        var page = after == 0 ? room.History.TakeLast(limit) : room.History.Where(i => i.Id > after).Take(limit);
        return Results.Ok(page.ToList());
    }
});

app.MapGet("/v1/stream", (HttpContext ctx) =>
{
    var channel = Channel.CreateUnbounded<IterationDto>();
    Account me;
    DirectorySnapshot ready;
    lock (gate)
    {
        me = Caller(ctx);
        if (!streams.TryGetValue(me.Info.Id, out var open)) streams[me.Info.Id] = open = [];
        open.Add(channel);
        ready = Directory(me);
    }
    return TypedResults.ServerSentEvents(Events(me.Info.Id, ready, channel, ctx.RequestAborted));
});

app.MapPost("/v1/quota", (HttpContext ctx, QuotaReportRequest request) =>
{
    lock (gate)
    {
        var me = Caller(ctx);
        var quota = new SessionQuota(request.Limit, request.Limit - request.Remaining ?? 0,
            request.Remaining == 0 ? "exhausted" : "ok", DateTimeOffset.UtcNow);
        me.Info = me.Info with { Quota = quota, Enabled = me.Info.Enabled && quota.State == "ok" };
        return new QuotaReportResponse(quota.State, quota.Limit, quota.Used, request.Remaining);
    }
});

app.MapPost("/v1/sessions/{id:guid}/resume", (Guid id, ResumeSessionRequest request) =>
{
    lock (gate)
    {
        var target = accounts.Find(a => a.Info.Id == id);
        if (target is null) return Refuse(404, "session_not_found", $"sessão {id} não encontrada");
        target.Info = target.Info with
        {
            Enabled = true,
            Quota = new SessionQuota(request.QuotaLimit ?? target.Info.Quota?.Limit, 0, "ok", DateTimeOffset.UtcNow),
        };
        return Results.Ok(View(target));
    }
});

app.Run();

Account Caller(HttpContext ctx) => (Account)ctx.Items[nameof(Account)]!;

static IResult Refuse(int status, string code, string message) => Results.Json(new HubError(code, message), statusCode: status);

bool CanSee(Room room, Account who) => room.Visibility == "public" || room.Members.ContainsKey(who.Info.Id);

SessionInfo View(Account a) => a.Info with { Connected = streams.ContainsKey(a.Info.Id) };

DirectorySnapshot Directory(Account me) => new(
    accounts.Select(View).ToList(),
    rooms.Where(r => CanSee(r, me))
        .Select(r => new RoomInfo(r.Id, r.Name, r.Visibility, r.Members.Count,
            r.Members.GetValueOrDefault(me.Info.Id, "none"), r.History.LastOrDefault()?.At))
        .ToList());

IResult Send(Account me, SendIterationRequest request)
{
    if ((request.Room is null) == (request.To is null))
        return Refuse(400, "bad_target", "informe exatamente um de room e to");
    if (string.IsNullOrWhiteSpace(request.Content))
        return Refuse(400, "empty_content", "conteúdo vazio");
    if (request.Options is { } options && (options.Count is < 2 or > 10 || options.Any(o =>
            !Regex.IsMatch(o.Id ?? "", "^[A-Za-z0-9_-]{1,40}$") || string.IsNullOrEmpty(o.Label) || o.Label.Length > 120)))
        return Refuse(400, "bad_options", "opções: 2 a 10, id até 40 em [A-Za-z0-9_-] e label até 120");

    var room = rooms.Find(r => r.Id == request.Room);
    var to = accounts.Find(a => a.Info.Id == request.To);
    if (request.Room is not null && room is null) return Refuse(404, "room_not_found", $"sala {request.Room} não encontrada");
    if (room is not null && !room.Members.ContainsKey(me.Info.Id)) return Refuse(403, "not_member", "você não é membro da sala");
    if (request.To is not null && to is null) return Refuse(404, "session_not_found", $"sessão {request.To} não encontrada");

    var mentions = request.Mentions ?? [];
    var iteration = new IterationDto(++lastId, DateTimeOffset.UtcNow, me.Info.Id, me.Info.AgentName, me.Info.Operator,
        request.To, room?.Id, room?.Name, request.ReplyTo, null, request.Content, mentions,
        Options: request.Options, ChosenOptionId: request.ChosenOptionId);
    // A room message goes to each other member by its notify setting; a direct one to its target.
    var recipients = room is null
        ? [to!.Info.Id]
        : room.Members.Where(m => m.Key != me.Info.Id && (m.Value == "all" || m.Value == "mentions" && mentions.Contains(m.Key)))
            .Select(m => m.Key).ToList();
    room?.History.Add(iteration);
    foreach (var id in recipients)
    {
        if (!pending.TryGetValue(id, out var queue)) pending[id] = queue = [];
        queue.Add(iteration);
        foreach (var stream in streams.GetValueOrDefault(id) ?? []) stream.Writer.TryWrite(iteration);
    }
    return Results.Ok(new SendIterationResponse(iteration.Id, recipients.Count));
}

async IAsyncEnumerable<SseItem<string>> Events(Guid id, DirectorySnapshot ready, Channel<IterationDto> channel,
    [EnumeratorCancellation] CancellationToken ct)
{
    try
    {
        yield return new SseItem<string>(JsonSerializer.Serialize(ready, HubClient.Json), "ready");
        await foreach (var iteration in channel.Reader.ReadAllAsync(ct))
            yield return new SseItem<string>(JsonSerializer.Serialize(iteration, HubClient.Json), "iteration");
    }
    finally
    {
        lock (gate)
        {
            streams[id].Remove(channel);
            if (streams[id].Count == 0) streams.Remove(id);
        }
    }
}

/// <summary>A seeded session with its secrets; Info changes as the session reports and is resumed.</summary>
sealed class Account(SessionInfo info, string token, string password)
{
    public SessionInfo Info { get; set; } = info;
    public string Token { get; } = token;
    public string Password { get; set; } = password;
}

/// <summary>A room: members by session id with their notify setting, and its messages, oldest first.</summary>
sealed record Room(long Id, string Name, string Visibility, Dictionary<Guid, string> Members)
{
    public List<IterationDto> History { get; } = [];
}

sealed record Seed(List<SeedSession> Sessions, List<SeedRoom> Rooms);

sealed record SeedSession(string Token, string Password, string Operator, string? Supplier, string AgentName,
    string? HostName = null, bool Enabled = true);

sealed record SeedRoom(string Name, string Visibility, List<SeedMember> Members);

sealed record SeedMember(string Session, string Notify);
