using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DalnoNo.Shared;
using Xunit;

namespace DalnoNo.Tests;

/// <summary>
/// Base of the tests that need a hub: each test gets its own built hub stand-in on a free loopback
/// port with the shipped seed, and every process it starts is killed when it ends, pass or fail.
/// </summary>
public abstract class HubTest : IAsyncLifetime
{
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    // The same bin/<configuration>/<framework> folder the tests were built into.
    private static readonly string Output = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    private readonly List<Process> _processes = [];
    private readonly List<HubClient> _clients = [];

    protected string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var hub = Start("stubs/Hub/Hub.dll", $"--urls {Url} --seed \"{Path.Combine(Root, "stubs/Hub/hub.json")}\"", []);
        hub.BeginOutputReadLine();
        hub.BeginErrorReadLine();
        var probe = Client("none");
        await Eventually(async () =>
        {
            Assert.False(hub.HasExited, "o hub parou");
            try { return await probe.PingAsync(); }
            catch (HttpRequestException) { return false; }
        }, "hub no ar");
    }

    public async Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
        }
        _clients.ForEach(c => c.Dispose());
    }

    protected HubClient Client(string token)
    {
        var client = new HubClient(new Uri(Url), token);
        _clients.Add(client);
        return client;
    }

    /// <summary>Starts the bridge as users do and returns once its event stream is open.</summary>
    protected async Task<Bridge> StartBridge(string token)
    {
        var bridge = new Bridge(Start("001_part/DalnoNo.Mcp.dll", string.Empty,
            new() { ["HUB_URL"] = Url, ["HUB_TOKEN"] = token }));
        var client = Client(token);
        var me = await client.MeAsync();
        await Eventually(async () => (await client.GetDirectoryAsync()).Sessions.Single(s => s.Id == me.Id).Connected,
            $"fluxo de {me.QualifiedName} aberto");
        return bridge;
    }

    /// <summary>Runs a built program of this repository; a null variable is removed from its environment.</summary>
    protected Process Start(string program, string arguments, Dictionary<string, string?> environment)
    {
        var path = Path.Combine(Root, Path.GetDirectoryName(program)!, Output, Path.GetFileName(program));
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{path}\" {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var (name, value) in environment)
        {
            if (value is null) info.Environment.Remove(name);
            else info.Environment[name] = value;
        }
        var process = Process.Start(info)!;
        _processes.Add(process);
        return process;
    }

    protected static async Task Eventually(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"esperando: {what}");
            await Task.Delay(50);
        }
    }

    private static string FindRoot(string from) =>
        File.Exists(Path.Combine(from, "DalnoNo.slnx")) ? from : FindRoot(Path.GetDirectoryName(from.TrimEnd('/'))!);

    /// <summary>One bridge process: writes JSON-RPC lines to its stdin and reads the reply that follows.</summary>
    protected sealed class Bridge
    {
        private readonly Process _process;
        private readonly StringBuilder _log = new();
        private int _lastId;

        public Bridge(Process process)
        {
            _process = process;
            _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
        }

        public string Log { get { lock (_log) return _log.ToString(); } }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>The very next line on stdout must be this request's reply.</summary>
        public async Task<JsonElement> Request(string method, object? parameters = null)
        {
            var id = ++_lastId;
            Send(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var line = await _process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new EndOfStreamException(Log);
            var reply = JsonDocument.Parse(line).RootElement;
            Assert.Equal(id, reply.GetProperty("id").GetInt32());
            return reply;
        }

        /// <summary>A tool's text; an error reply throws with its message.</summary>
        public async Task<string> Tool(string name, object? arguments = null)
        {
            var reply = await Request("tools/call", new { name, arguments });
            return reply.TryGetProperty("error", out var error)
                ? throw new InvalidOperationException(error.GetProperty("message").GetString())
                : reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
        }
    }
}
