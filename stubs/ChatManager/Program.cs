// Plain stand-in for the manager program, the host that starts the agents and commands them.
// Usage: ChatManager [port] [record file]. It takes the agents' link (a websocket on
// 127.0.0.1:{port}), answers "init" with settings.json, answers "rabbitMQBasicPublish" and
// "SessionExpired" with isError false, and records every message an agent sends, one JSON line
// each, on its console and in the record file. POST /command forwards a MessageAgent to its agent;
// POST /api/Campaign/ReportBroadcast records a broadcast report.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Keeps one websocket per accountId in a shared map, which the command endpoint uses to reach a
// connected agent; a later connection with the same accountId replaces the earlier entry, each
// agent's sends pass through its own semaphore, and one lock keeps each record line whole across
// the console and the file.
int port = args.Length > 0 ? int.Parse(args[0]) : 6431;
string recordPath = Path.GetFullPath(args.Length > 1 ? args[1] : "manager-record.jsonl");
string sessionsPath = Path.Combine(Path.GetDirectoryName(recordPath), "sessions") + Path.DirectorySeparatorChar;
Directory.CreateDirectory(sessionsPath);

JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
settings["Cfg"]["BaseUrl"] = $"http://127.0.0.1:{port}";
settings["PathSessions"] = sessionsPath;

var agents = new ConcurrentDictionary<long, (WebSocket ws, SemaphoreSlim sendLock)>();
object recordLock = new();

void Record(JObject message)
{
    message.AddFirst(new JProperty("time", DateTime.UtcNow.ToString("O")));
    string line = message.ToString(Formatting.None);
    lock (recordLock)
    {
        File.AppendAllText(recordPath, line + "\n");
        Console.WriteLine(line);
    }
}

async Task<bool> SendToAgent(long accountId, string text)
{
    if (!agents.TryGetValue(accountId, out var agent)) return false;
    await agent.sendLock.WaitAsync();
    try { await agent.ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { agent.sendLock.Release(); }
    return true;
}

Task Answer(long accountId, string cmd, object data) =>
    SendToAgent(accountId, JsonConvert.SerializeObject(new { accountId, cmd, data }));

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

app.Map("/", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || !long.TryParse(ctx.Request.Cookies["accountId"], out long accountId))
        return Results.BadRequest("agents connect by websocket with their accountId cookie");
    WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
    agents[accountId] = (ws, new SemaphoreSlim(1, 1));
    var buffer = new byte[1 << 16];
    var text = new StringBuilder();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var res = await ws.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
            if (res.MessageType == WebSocketMessageType.Close) break;
            text.Append(Encoding.UTF8.GetString(buffer, 0, res.Count));
            if (!res.EndOfMessage) continue;
            JObject message = JObject.Parse(text.ToString());
            text.Clear();
            Record(message);
            switch ((string)message["cmd"])
            {
                case "init":
                    await Answer(accountId, "init", settings);
                    break;
                case "rabbitMQBasicPublish":
                case "SessionExpired":
                    await Answer(accountId, (string)message["cmd"], new { isError = false, errorMsg = "" });
                    break;
            }
        }
    }
    catch (Exception ex) { Console.WriteLine($"agent {accountId}: {ex.Message}"); }
    agents.TryRemove(accountId, out _);
    return Results.Empty;
});

app.MapPost("/command", async (HttpContext ctx) =>
{
    string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    long accountId = (long)JObject.Parse(body)["accountId"];
    return await SendToAgent(accountId, body) ? Results.Ok("sent") : Results.NotFound($"agent {accountId} is not connected");
});

app.MapPost("/api/Campaign/ReportBroadcast", async (HttpContext ctx) =>
{
    JObject report = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
    Record(new JObject { ["cmd"] = "ReportBroadcastCampaign", ["csrf"] = (string)ctx.Request.Headers["X-CSRF-TOKEN"], ["data"] = report });
    return Results.Ok(new { isError = false });
});

Console.WriteLine($"Manager stand-in on ws://127.0.0.1:{port}, recording to {recordPath}");
app.Run();
