// Stand-in for the marketplace's servers, on 127.0.0.1. Usage: Olx [port] [record file].
// - /ws/chat: the chat, XMPP over websocket (RFC 7395 framing): SASL PLAIN checked against
//   data/accounts.json, resource bind, results for other iqs, stream management acks, routing of
//   <message> stanzas to the sessions of the "to" JID (each kept too, for GET /received/{userId}),
//   and carbons of a sender's message to its other sessions. Every stanza received is recorded.
// - POST /inject?from={userId}: puts a <message> stanza in as sent by that user from another
//   device (a buyer, or the account's own phone).
// - GET /api/users/{id}, /api/v2/items/{id}: the REST API, from data/users and data/items, for a
//   bearer token that is some account's ct.
// - POST /service/voice and /service/image: the upload service (multipart field "voice" or
//   "image"), answering {"url": ...}; GET /files/{name} serves uploads, then data/files.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;

// Runs the chat websocket and the HTTP endpoints on the loopback port; each chat connection gets a
// Session kept in a shared set, so Route can find every session of a recipient and the sender's
// other sessions, while each Session serializes its own sends with a semaphore and one record lock
// keeps each log line whole.
int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string recordPath = Path.GetFullPath(args.Length > 1 ? args[1] : "olx-record.jsonl");
string dataPath = Path.Combine(AppContext.BaseDirectory, "data");
string uploadsPath = Path.Combine(Path.GetDirectoryName(recordPath), "uploads");
Directory.CreateDirectory(uploadsPath);
var accounts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dataPath, "accounts.json")));

var sessions = new ConcurrentDictionary<Session, bool>();
var received = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
object recordLock = new();

void Record(string jid, string stanza)
{
    string line = JsonSerializer.Serialize(new { time = DateTime.UtcNow.ToString("O"), jid, stanza }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    lock (recordLock)
    {
        File.AppendAllText(recordPath, line + "\n");
        Console.WriteLine(line);
    }
}

string Bare(string jid) => jid.Split('/')[0];

// A message goes to every session of its "to" JID; a carbon of it to the sender's other sessions.
async Task Route(string senderUser, Session sender, string senderJid, XElement message)
{
    message.SetAttributeValue("from", senderJid);
    string to = Bare((string)message.Attribute("to") ?? "");
    string text = message.ToString(SaveOptions.DisableFormatting);
    received.GetOrAdd(to.Split('_')[0], _ => new ConcurrentQueue<string>()).Enqueue(text);
    string carbon = $"<message xmlns='jabber:client' from='{Bare(senderJid)}' type='chat'><sent xmlns='urn:xmpp:carbons:2'><forwarded xmlns='urn:xmpp:forward:0'>{text}</forwarded></sent></message>";
    foreach (Session s in sessions.Keys)
    {
        if (s.Jid != null && Bare(s.Jid) == to) await s.Send(text);
        else if (s.User == senderUser && s != sender && s.Carbons) await s.Send(carbon);
    }
}

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

app.Map("/ws/chat", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest("websocket only");
    var s = new Session(await ctx.WebSockets.AcceptWebSocketAsync(ctx.WebSockets.WebSocketRequestedProtocols.Contains("xmpp") ? "xmpp" : null));
    sessions[s] = true;
    // On shutdown the sessions end, so their clients see the chat go down.
    using var stopping = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    var buffer = new byte[1 << 16];
    var text = new StringBuilder();
    try
    {
        while (s.Ws.State == WebSocketState.Open)
        {
            var res = await s.Ws.ReceiveAsync(buffer, stopping.Token);
            if (res.MessageType == WebSocketMessageType.Close) break;
            text.Append(Encoding.UTF8.GetString(buffer, 0, res.Count));
            if (!res.EndOfMessage) continue;
            string stanzaText = text.ToString();
            text.Clear();
            Record(s.Jid ?? s.User, stanzaText);
            // Handled counts every top-level element read, open, auth and r included, and the ack
            // sent for r reports that count; XEP-0198 counts only iq, message and presence stanzas
            // received since stream management was enabled.
            s.Handled++;
            XElement stanza = XElement.Parse(stanzaText);
            string id = (string)stanza.Attribute("id");
            // An enable request in urn:xmpp:sm:3 matches no case and gets no reply, even though sm
            // is offered in the stream features; XEP-0198 answers enable with enabled or failed.
            switch (stanza.Name.LocalName)
            {
                case "open":
                    await s.Send($"<open xmlns='urn:ietf:params:xml:ns:xmpp-framing' from='olxid' id='{Guid.NewGuid()}' version='1.0' xml:lang='en'/>");
                    await s.Send(s.User == null
                        ? "<stream:features xmlns:stream='http://etherx.jabber.org/streams'><mechanisms xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><mechanism>PLAIN</mechanism></mechanisms></stream:features>"
                        : "<stream:features xmlns:stream='http://etherx.jabber.org/streams'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/><sm xmlns='urn:xmpp:sm:3'/></stream:features>");
                    break;
                case "auth":
                    // PLAIN: authzid \0 authcid ("{userId}_olxid") \0 password (the session's ct)
                    string[] plain = Encoding.UTF8.GetString(Convert.FromBase64String(stanza.Value)).Split('\0');
                    string user = plain.Length == 3 && plain[1].EndsWith("_olxid") ? plain[1][..^6] : null;
                    if (user != null && accounts.TryGetValue(user, out string ct) && ct == plain[2])
                    {
                        s.User = user;
                        await s.Send("<success xmlns='urn:ietf:params:xml:ns:xmpp-sasl'/>");
                    }
                    else await s.Send("<failure xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><not-authorized/></failure>");
                    break;
                case "iq" when s.User == null:
                    await s.Send($"<iq xmlns='jabber:client' type='error' id='{id}'><error type='auth'><not-authorized xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
                    break;
                case "iq":
                    XElement bind = stanza.Elements().FirstOrDefault(e => e.Name.LocalName == "bind");
                    if (bind != null)
                    {
                        string resource = bind.Elements().FirstOrDefault(e => e.Name.LocalName == "resource")?.Value ?? Guid.NewGuid().ToString("N");
                        s.Jid = $"{s.User}_olxid@olxid/{resource}";
                        await s.Send($"<iq xmlns='jabber:client' type='result' id='{id}'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><jid>{s.Jid}</jid></bind></iq>");
                        break;
                    }
                    if (stanza.Elements().Any(e => e.Name == XName.Get("enable", "urn:xmpp:carbons:2"))) s.Carbons = true;
                    await s.Send($"<iq xmlns='jabber:client' type='result' id='{id}' to='{s.Jid}'/>");
                    break;
                case "r":
                    await s.Send($"<a xmlns='urn:xmpp:sm:3' h='{s.Handled}'/>");
                    break;
                case "message" when s.Jid != null:
                    await Route(s.User, s, s.Jid, stanza);
                    break;
                case "close":
                    await s.Send("<close xmlns='urn:ietf:params:xml:ns:xmpp-framing'/>");
                    await s.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                    break;
            }
        }
    }
    catch (Exception ex) { Console.WriteLine($"session {s.Jid}: {ex.Message}"); }
    sessions.TryRemove(s, out _);
    return Results.Empty;
});

app.MapPost("/inject", async (HttpContext ctx, string from) =>
{
    string stanza = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    Record($"{from}_olxid@olxid/inject", stanza);
    await Route(from, null, $"{from}_olxid@olxid/inject", XElement.Parse(stanza));
    return Results.Accepted();
});

app.MapGet("/received/{userId}", (string userId) => Results.Json(received.TryGetValue(userId, out var q) ? q.ToArray() : Array.Empty<string>()));

IResult FromData(HttpContext ctx, string folder, string id)
{
    string token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!accounts.ContainsValue(token)) return Results.Unauthorized();
    string file = Path.Combine(dataPath, folder, Path.GetFileName(id) + ".json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
}
app.MapGet("/api/users/{id}", (HttpContext ctx, string id) => FromData(ctx, "users", id));
app.MapGet("/api/v2/items/{id}", (HttpContext ctx, string id) => FromData(ctx, "items", id));

app.MapPost("/service/{kind}", async (HttpContext ctx, string kind) =>
{
    IFormFile file = (await ctx.Request.ReadFormAsync()).Files[kind];
    if (file == null) return Results.BadRequest($"no \"{kind}\" file");
    string name = $"{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
    using (var stream = File.Create(Path.Combine(uploadsPath, name))) await file.CopyToAsync(stream);
    return Results.Json(new { url = $"http://127.0.0.1:{port}/files/{name}" });
});

app.MapGet("/files/{name}", (string name) =>
{
    string file = new[] { uploadsPath, Path.Combine(dataPath, "files") }.Select(d => Path.Combine(d, Path.GetFileName(name))).FirstOrDefault(File.Exists);
    return file == null ? Results.NotFound() : Results.File(file, Path.GetExtension(file) == ".png" ? "image/png" : "application/octet-stream");
});

Console.WriteLine($"Marketplace stand-in on http://127.0.0.1:{port}, recording to {recordPath}");
app.Run();

class Session(WebSocket ws)
{
    public WebSocket Ws = ws;
    public string User, Jid;
    public bool Carbons;
    public int Handled;
    readonly SemaphoreSlim sendLock = new(1, 1);

    public async Task Send(string stanza)
    {
        await sendLock.WaitAsync();
        try { await Ws.SendAsync(Encoding.UTF8.GetBytes(stanza), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { sendLock.Release(); }
    }
}
