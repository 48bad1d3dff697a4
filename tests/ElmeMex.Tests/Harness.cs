using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElmeMex.Tests;

/// <summary>A program of this repository run as its own process, as the manager runs the agent.</summary>
public sealed class Proc : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process process;
    readonly StringBuilder output = new();

    public Proc(string project, string assembly, string dir, IEnumerable<string> args, string olxHost = null)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The path follows the build layout bin/{Config}/net10.0, so the projects must already be
        // built in the same configuration as the tests.
        info.ArgumentList.Add(Path.Combine(Root, project, "bin", Config, "net10.0", assembly + ".dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        if (olxHost != null) info.Environment["OLX_HOST"] = olxHost;
        process = Process.Start(info);
        // Both streams feed one buffer under a lock, since their events can arrive on different
        // threads. Tests search it for start and status lines.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }
    public bool HasExited => process.HasExited;

    public void Dispose()
    {
        // Kill(true) ends child processes too, and the wait is capped at five seconds.
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// A test binary under a path containing /Release/ picks Release; any other path picks Debug.
    /// </summary>
    static string Config => AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";

    static string FindRoot()
    {
        // Walks up from the test binary to the first folder holding src/ElmeMex.csproj, which is
        // taken as the repository root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "ElmeMex.csproj"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port. The listener is stopped at once so a
        // child process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static async Task Until(Func<bool> done, int seconds, string what)
    {
        var sw = Stopwatch.StartNew();
        // The condition is checked before the first pause, so one that is already true returns at
        // once. Otherwise it is polled every 200 ms, and the test fails once the given seconds
        // have passed.
        while (!done())
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
            await Task.Delay(200);
        }
    }
}

/// <summary>The marketplace stand-in (stubs/Olx) on a port of its own.</summary>
public sealed class Chat : IDisposable
{
    /// <summary>
    /// Each Chat gets its own port and temp folder, so a second one can run beside the shared one.
    /// </summary>
    public readonly int Port = Proc.FreePort();
    public readonly string Dir = Directory.CreateTempSubdirectory("olx").FullName;
    readonly HttpClient http = new();
    Proc proc;

    public Chat() => Start().Wait();
    public string Host => $"127.0.0.1:{Port}";
    public string Url => $"http://{Host}";

    public async Task Start()
    {
        // Arguments are the port and the file where each stanza is logged as a JSON line.
        proc = new Proc("stubs/Olx", "Olx", Dir, new[] { Port.ToString(), Path.Combine(Dir, "olx.jsonl") });
        await Proc.Until(() => proc.Output.Contains("Marketplace stand-in on"), 30, "the chat stand-in");
    }

    /// <summary>
    /// Only the process is killed. Start can run again with the same Port and Dir, so Host and the
    /// log file stay the same.
    /// </summary>
    public void Stop() => proc.Dispose();

    /// <summary>Puts a message in as sent by that marketplace user from another device.</summary>
    public async Task Inject(string fromUser, string stanza) =>
        (await http.PostAsync($"{Url}/inject?from={fromUser}", new StringContent(stanza))).EnsureSuccessStatusCode();

    public async Task<string[]> Received(string user) =>
        JsonConvert.DeserializeObject<string[]>(await http.GetStringAsync($"{Url}/received/{user}"));

    /// <summary>When the chat first got a stanza containing the text.</summary>
    public DateTime ReceivedAt(string text) =>
        Lines(Path.Combine(Dir, "olx.jsonl")).Where(l => ((string)l["stanza"]).Contains(text)).Select(l => (DateTime)l["time"]).First();

    public static IEnumerable<JObject> Lines(string file)
    {
        // A missing file yields no lines, so a poll made before the first write simply finds
        // nothing.
        if (!File.Exists(file)) yield break;
        foreach (string line in File.ReadAllLines(file))
        {
            JObject o = null;
            // A line that doesn't parse as a JSON object is skipped instead of failing the poll
            // that reads it.
            try { o = JObject.Parse(line); } catch (JsonException) { }
            if (o != null) yield return o;
        }
    }

    public void Dispose() => proc.Dispose();
}

/// <summary>The manager stand-in (stubs/ChatManager) with the chat stand-in, shared by the tests.</summary>
public sealed class Stands : IDisposable
{
    public readonly Chat Chat = new();
    public readonly int Port = Proc.FreePort();
    public readonly string Dir = Directory.CreateTempSubdirectory("manager").FullName;
    readonly HttpClient http = new();
    readonly Proc manager;

    public Stands()
    {
        manager = new Proc("stubs/ChatManager", "ChatManager", Dir, new[] { Port.ToString(), Path.Combine(Dir, "manager.jsonl") });
        Proc.Until(() => manager.Output.Contains("Manager stand-in on"), 30, "the manager stand-in").Wait();
    }

    /// <summary>Every message the agent of this account sent, as the manager recorded it.</summary>
    public List<JObject> Record(long accountId) =>
        Chat.Lines(Path.Combine(Dir, "manager.jsonl")).Where(l => (long?)l["accountId"] == accountId).ToList();

    /// <summary>The inbox items this agent published.</summary>
    public List<JObject> Items(long accountId) =>
        Record(accountId).Where(l => (string)l["cmd"] == "rabbitMQBasicPublish").Select(l => JObject.Parse((string)l["data"]["body"])).ToList();

    /// <summary>
    /// Not filtered by account: every ReportBroadcastCampaign line's data is returned, whichever
    /// agent caused it.
    /// </summary>
    public List<JObject> Reports() =>
        Chat.Lines(Path.Combine(Dir, "manager.jsonl")).Where(l => (string)l["cmd"] == "ReportBroadcastCampaign").Select(l => (JObject)l["data"]).ToList();

    /// <summary>The agent's status reports, "ready" or "expired", in order.</summary>
    public List<string> Statuses(long accountId) =>
        Record(accountId).Where(l => (string)l["cmd"] == "changeStatus").Select(l => (bool)JObject.Parse((string)l["data"]["agent"])["IsExpired"] ? "expired" : "ready").ToList();

    public async Task Command(long accountId, string cmd, object data) =>
        (await http.PostAsync($"http://127.0.0.1:{Port}/command", new StringContent(JsonConvert.SerializeObject(new { accountId, cmd, data })))).EnsureSuccessStatusCode();

    /// <summary>Starts the agent as the manager does: account JSON, session JSON, the manager's port.</summary>
    public Proc Agent(JObject account, string user, string ct, int intervalMin = 0, int intervalMax = 0, Chat chat = null)
    {
        // Shaped like ChatM.ChatSessions: the account, the platform session as a JSON string with
        // ct and user, and the send intervals. For user "1001", user is the URL encoding of
        // j:{"id":"1001","name":"Toko 1001"}. With both intervals at 0, OlxCoIdOutbox's
        // Random.Next(0, 1) waits zero seconds between sends.
        string session = JsonConvert.SerializeObject(new
        {
            account,
            data = JsonConvert.SerializeObject(new { ct, user = HttpUtility.UrlEncode("j:" + JsonConvert.SerializeObject(new { id = user, name = "Toko " + user })) }),
            IntervalMin = intervalMin,
            IntervalMax = intervalMax
        });
        return new Proc("src", "ElmeMex", Directory.CreateTempSubdirectory("agent").FullName, new[] { account.ToString(Formatting.None), session, Port.ToString() }, (chat ?? Chat).Host);
    }

    /// <summary>
    /// Both BotName and BotEngine are set because Chatbot.BotInit returns an error when either is
    /// empty.
    /// </summary>
    public static JObject Account(long id, int botActive = 0) =>
        JObject.FromObject(new { Id = id, TenantId = 1, Name = $"acc-{id}", Channel = "OlxCoId", BotActive = botActive, BotName = "Elmo", BotEngine = "echo" });

    /// <summary>Starts an agent and waits until it reports ready.</summary>
    public async Task<Proc> ReadyAgent(JObject account, string user, string ct, int intervalMin = 0, int intervalMax = 0, Chat chat = null)
    {
        Proc agent = Agent(account, user, ct, intervalMin, intervalMax, chat);
        // Ready means a changeStatus line whose agent has IsExpired false. The wait allows up to
        // 60 seconds.
        await Proc.Until(() => Statuses((long)account["Id"]).Contains("ready"), 60, "ready");
        return agent;
    }

    public void Dispose()
    {
        manager.Dispose();
        Chat.Dispose();
    }
}

[CollectionDefinition("stand-ins")]
public class StandsCollection : ICollectionFixture<Stands> { }
