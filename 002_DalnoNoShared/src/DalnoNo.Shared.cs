/*
 * Provides an HTTP client for a hub API and a fixed text layout for the iterations it returns.
 * HubClient wraps one HttpClient that carries a bearer token and a JSON Accept header. Each call
 * sends a request and passes the response through ReadAsync or EnsureSuccessAsync, which turn any
 * non-success status into a HubException. That exception's code comes from the server's error
 * envelope or a fallback. StreamAsync holds one GET open and maps server-sent event frames from
 * Sse into HubStreamEvent values, while MessageFormat renders IterationDto records as text,
 * linking attachments under the hub URL. The client owns its HttpClient and releases it on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoNo.Shared;
// ---------------------------------------------------------------------------- 
// Excecoes. O host (toolcode com proxy_auth gated) distingue 401/403 de rede,
// porque um tem de abortar hard o turno e o outro nao.
// ---------------------------------------------------------------------------- 

public sealed class HubException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    /// <summary>
    /// A 403 counts as an auth failure here even when ToExceptionAsync assigned it the generic
    /// "http_error" code.
    /// </summary>
    public bool IsAuth => StatusCode is 401 or 403;
}

// ---------------------------------------------------------------------------- 
// Cliente. Resource client do agente.
// ---------------------------------------------------------------------------- 

public sealed class HubClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// of request bodies, and the same options are used for every send and read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    /// <summary>
    /// The token is set once as the default Authorization header, so every call below sends it.
    /// Passing a handler lets callers substitute the transport.
    /// </summary>
    public HubClient(Uri baseUri, string token, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DalnoNo.Client/1.0");
    }

    public Task<SessionInfo> MeAsync(CancellationToken ct = default) => GetAsync<SessionInfo>("v1/me", ct);
    public Task<DirectorySnapshot> GetDirectoryAsync(CancellationToken ct = default) => GetAsync<DirectorySnapshot>("v1/directory", ct);

    public async Task<SendIterationResponse> SendAsync(SendIterationRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/iterations", request, Json, ct).ConfigureAwait(false);
        return await ReadAsync<SendIterationResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>Sinaliza que o destinatario trouxe a iteracao para o seu contexto.</summary>
    public async Task AckAsync(long iterationId, CancellationToken ct = default)
    {
        // Sends an empty POST body; only the status matters, and a failure surfaces as
        // HubException.
        using var response = await _http.PostAsync($"v1/iterations/{iterationId}/ack", content: null, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<IterationDto>> GetInboxAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<IterationDto>>("v1/inbox", ct);

    public async Task<QuotaReportResponse> ReportQuotaAsync(QuotaReportRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/quota", request, Json, ct).ConfigureAwait(false);
        return await ReadAsync<QuotaReportResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<SessionInfo> ResumeSessionAsync(Guid sessionId, ResumeSessionRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync($"v1/sessions/{sessionId}/resume", request, Json, ct).ConfigureAwait(false);
        return await ReadAsync<SessionInfo>(response, ct).ConfigureAwait(false);
    }

    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/me/heartbeat");
        // Unlike the other calls, a failed status here raises the framework's HttpRequestException
        // through EnsureSuccessStatusCode, not a HubException, so IsAuth checks never see it.
        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/me/password", request, Json, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For example, roomId 7 with the defaults requests
    /// "v1/rooms/7/iterations?after=0&amp;limit=50".
    /// </summary>
    public Task<IReadOnlyList<IterationDto>> GetHistoryAsync(long roomId, long after = 0, int limit = 50, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<IterationDto>>($"v1/rooms/{roomId}/iterations?after={after}&limit={limit}", ct);

    public Task<bool> PingAsync(CancellationToken ct = default) => GetAsync<bool>("v1/healthz", ct);

    /// <summary>Fluxo ao vivo. Ao conectar entrega `Ready` com o diretorio; depois uma `Iteration` por envio.</summary>
    public async IAsyncEnumerable<HubStreamEvent> StreamAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "v1/stream");
        // A header set on the request stops HttpClient from merging in its default
        // application/json Accept, so the server sees only text/event-stream.
        request.Headers.Accept.Clear();
        request.Headers.Accept.ParseAdd("text/event-stream");

        // ResponseHeadersRead returns once headers arrive, so the body is read as a live stream
        // instead of being buffered to the end.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);

        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await foreach (var frame in Sse.ReadAsync(body, ct).ConfigureAwait(false))
        {
            switch (frame.Event)
            {
                case "ready":
                    // The directory may deserialize to null, and the event is still yielded in
                    // that case.
                    yield return new HubStreamEvent("ready", null,
                        JsonSerializer.Deserialize<DirectorySnapshot>(frame.Data, Json));
                    break;
                case "iteration":
                    var iteration = JsonSerializer.Deserialize<IterationDto>(frame.Data, Json);
                    // A frame whose data deserializes to null is dropped rather than yielded.
                    if (iteration is not null)
                        yield return new HubStreamEvent("iteration", iteration, null);
                    break;
                default:
                    // Unknown frames pass through with no payload; a frame without an event name
                    // is reported as "message".
                    yield return new HubStreamEvent(frame.Event ?? "message", null, null);
                    break;
            }
        }
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // A JSON null body on a success status becomes an "empty_body" HubException carrying that
        // success status.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
            ?? throw new HubException((int)response.StatusCode, "empty_body", "resposta vazia do hub");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
            throw await ToExceptionAsync(response, ct).ConfigureAwait(false);
    }

    private static async Task<HubException> ToExceptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        try
        {
            // Tries the server's error envelope first; any parse failure falls through to the raw
            // body.
            var error = await response.Content.ReadFromJsonAsync<HubError>(Json, ct).ConfigureAwait(false);
            if (error is not null)
                return new HubException(status, error.Code, error.Message);
        }
        catch
        {
            // corpo nao era o envelope de erro; cai no texto cru abaixo
        }
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Only 401 gets the "unauthorized" code, and an empty body turns a 503 into the message
        // "HTTP 503".
        return new HubException(status, status == 401 ? "unauthorized" : "http_error",
            string.IsNullOrWhiteSpace(raw) ? $"HTTP {status}" : raw);
    }

    /// <summary>
    /// Disposing the HttpClient also disposes a handler passed to the constructor, since it was not
    /// told to keep it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

public static class MessageFormat
{
    /// <summary>
    /// Forma unica como uma iteracao chega ao texto do agente. Um modelo aprendendo por tarefa erra se
    /// incluir e omitir os mesmos campos em lugares diferentes.
    /// </summary>
    public static string Format(IReadOnlyList<IterationDto> messages, string hubUrl) =>
        string.Join("\n\n", messages.Select(m => Uma(m, hubUrl)));

    /// <summary>
    /// Renders one iteration as a header line followed by the content, then options, the chosen
    /// option and attachments, each on its own line.
    /// </summary>
    public static string Uma(IterationDto m, string hubUrl)
    {
        // A null RoomId marks a direct message; otherwise the room name is preferred, with the
        // numeric id as fallback.
        var where = m.RoomId is null ? "direto" : $"sala {m.RoomName ?? m.RoomId.ToString()}";
        var thread = m.ReplyTo is null ? string.Empty : $" (resp. #{m.ReplyTo})";
        var anexos = m.Attachments is { Count: > 0 }
            ? "\n" + string.Join("\n", m.Attachments.Select(a => $"anexo: {a.Name} ({a.Mime}, {a.Size} bytes) -> {hubUrl}/v1/attachments/{a.Id}"))
            : string.Empty;
        var opcoes = m.Options is { Count: > 0 }
            ? "\nopções: " + string.Join(" · ", m.Options.Select(o => $"[{o.Id}] {o.Label}"))
            : string.Empty;
        var escolha = m.ChosenOptionId is null ? string.Empty : $"\nescolheu: {m.ChosenOptionId}";

        // The timestamp is converted to the machine's local zone and shows its offset via zzz, so
        // readers in other zones can still align times.
        return $"[#{m.Id}] {m.At.ToLocalTime():dd/MM HH:mm:ss zzz} {m.FromOperator}/{m.FromName} em {where}{thread}\n{m.Content}{opcoes}{escolha}{anexos}";
    }
}
