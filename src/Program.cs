/*
 * Runs one marketplace chat account as a child process of a local chat manager. Main takes three
 * arguments: the account JSON, the session JSON and a port. Under a debugger it builds them from
 * saved session files instead. It fills the static Account and session state, then
 * StartWebsocketAgent connects to the manager on the loopback address and sends "init". Every
 * reply goes through MsgWebsocketAgent, which copies the manager's configuration into ChatM's
 * static fields by reflection and then calls Start; later commands replace the session or account,
 * stop the client or pass on queued messages. RabbitContact turns one incoming chat message into a
 * campaign-shaped queue item and publishes it through a RabbitMQAgent built on the same agent
 * socket.
 */
using ChatManagerShared;
using ChatManagerShared.Helpers;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using Websocket.Client;

namespace ElmeMex;

public partial class Program
{
    /// <summary>
    /// The account this process serves. Main sets it from args[0], and the updateAccount,
    /// updateSession and stop commands replace it. Its Id is the cookie sent to the manager, and
    /// every incoming agent message whose accountId differs from it is ignored.
    /// </summary>
    public static Account Account;
    /// <summary>
    /// Stop calls Dispose on this client directly, so it must be assigned before a stop command
    /// arrives; otherwise Stop logs "Stop step 1" after it has already replaced Account.
    /// </summary>
    public static IWebsocketClient client;
    /// <summary>
    /// Read only for the queue item's ToName, which falls back to "" while this is null.
    /// </summary>
    public static OlxCoIdUser? objUserLogin;
    /// <summary>
    /// The socket to the local manager, created in StartWebsocketAgent. SendChangeStatus and the
    /// RabbitMQAgent in RabbitContact both send through it, so they need it to be started first.
    /// </summary>
    public static WebsocketClient clientAgent;
    public const string WsUrl = "wss://msg.olx.co.id/ws/chat";

    /// <summary>
    /// With OLX_HOST set (host:port), every marketplace address goes to that host over plain http
    /// or ws, where the stand-in in stubs/Olx answers; unset, the address stays as written.
    /// </summary>
    public static string OlxAddress(string url)
    {
        string host = Environment.GetEnvironmentVariable("OLX_HOST");
        if (string.IsNullOrEmpty(host)) return url;
        Uri uri = new Uri(url);
        return $"{(uri.Scheme == "wss" ? "ws" : "http")}://{host}{uri.PathAndQuery}";
    }

    /// <summary>
    /// Exactly the first three arguments are read: account JSON, session JSON and port. Any extra
    /// arguments are ignored.
    /// </summary>
    static async Task Main(string[] args)
    {
        // When a debugger is attached, the arguments are rebuilt from session files on disk, so
        // debugging needs no parent process.
        if (Debugger.IsAttached)
        {
            var pathRoot = GetDirectoryPath(AppDomain.CurrentDomain.BaseDirectory, "ObsalinChatManager");
            // Searches only the top level of the Sessions folder, for .json files whose name
            // contains ChatOlxCoId. The path uses Windows separators.
            var files = Directory.GetFiles($"{pathRoot}\\ObsalinChatManagerApp\\Sessions", "*ChatOlxCoId*.json", SearchOption.TopDirectoryOnly);
            if (files.Length > 0)
            {
                try
                {
                    ChatM.ChatSessions sessionConfig = new ChatM.ChatSessions();
                    int index = 0;

                    // With more than one file, the parsed sessions are listed and the user types
                    // an index. A file that fails to parse is printed and skipped without taking
                    // an index, so each shown index matches that session's position in
                    // listSession.
                    if (files.Length > 1)
                    {
                        List<ChatM.ChatSessions> listSession = new List<ChatM.ChatSessions>();
                        Console.WriteLine("Avaible Session '{index}. {accountId}-{accountName}':\n");
                        foreach (string file in files)
                        {
                            try
                            {
                                string jsonString = File.ReadAllText(file);
                                ChatM.ChatSessions cSession = JsonConvert.DeserializeObject<ChatM.ChatSessions>(jsonString);
                                listSession.Add(cSession);
                                Console.WriteLine($"{index}. {cSession.account.Id}-{cSession.account.Name}");
                                index += 1;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                        }
                        Console.WriteLine("\nPlease choose session to debugging. by inputing index:");
                        var selectedIndex = Console.ReadLine();
                        try
                        {
                            // Input that is not a number or is out of range ends the process with
                            // exit code 0.
                            sessionConfig = listSession[int.Parse(selectedIndex)];
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Session json Index is invalid");
                            Environment.Exit(0);
                        }
                    }
                    else
                    {
                        string jsonString = File.ReadAllText(files[0]);
                        sessionConfig = JsonConvert.DeserializeObject<ChatM.ChatSessions>(jsonString);
                    }

                    // Builds the same three-argument shape a parent process passes: the account on
                    // its own, the whole session, and a fixed port string.
                    List<string> listConfig = new List<string>();
                    listConfig.Add(JsonConvert.SerializeObject(sessionConfig.account));
                    listConfig.Add(JsonConvert.SerializeObject(sessionConfig));
                    listConfig.Add("6431");
                    args = listConfig.ToArray();
                }
                catch (Exception ex)
                {
                    // On any error here args keeps its original value, so the length check below
                    // decides whether the agent starts.
                    Console.WriteLine("Session Agent Olx Error " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Agent TokopediaCom Olx not found");
            }
        }

        if (args.Length > 2)
        {
            try
            {
                Account = JsonConvert.DeserializeObject<Account>(args[0]);
                // The shared account list is created on first use and then gets this account
                // appended.
                if (ChatM.Accounts == null)
                {
                    ChatM.Accounts = new List<Account>();
                }
                ChatM.Accounts.Add(Account);
                Console.Title = $"#{Account.TenantId} {Assembly.GetExecutingAssembly().GetName()} - {Account.Id} - {Account.Name}";
                // The session's data property is itself a JSON string, so it is parsed a second
                // time into OlxSession.
                Session = JsonConvert.DeserializeObject<ChatM.ChatSessions>(args[1]);
                OlxSession = JsonConvert.DeserializeObject<OlxCoIdSession>(Session.data);
                int port = int.Parse(args[2]);
                await StartWebsocketAgent(port);
                // After init is sent, the real work happens in socket callbacks; this read keeps
                // Main alive, and pressing Enter lets it return.
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Agent Olx error init " + ex.Message);
            }
        }
        else
        {
            Console.WriteLine("Agent Olx don't have argument");
        }
    }

    /// <summary>
    /// The agent object is serialized into a string inside data, so the receiver has to parse that
    /// entry a second time. Needs clientAgent to be started.
    /// </summary>
    public static void SendChangeStatus(ChatM.ObsalinAgent agent)
    {
        var statusMsg = new MessageAgent();
        statusMsg.accountId = Account.Id;
        statusMsg.cmd = "changeStatus";
        statusMsg.data = new Dictionary<string, object>();
        statusMsg.data.Add("agent", JsonConvert.SerializeObject(agent));
        clientAgent.Send(JsonConvert.SerializeObject(statusMsg));
    }

    /// <summary>
    /// Step records how far setup got, so the catch can name the failing stage; a failure before
    /// the first assignment reports step 0.
    /// </summary>
    public static async Task StartWebsocketAgent(int port)
    {
        int Step = 0;
        try
        {
            Console.WriteLine("Getting info from ChatManager...");
            // Connects to the manager on the loopback address at the given port. The accountId
            // cookie tells the manager which account this connection belongs to.
            var url = new Uri($"ws://127.0.0.1:{port}");
            var cookieAgent = new CookieContainer();
            var loginCookie = new Cookie("accountId", $"{Account.Id}", "/", $"127.0.0.1");
            cookieAgent.Add(loginCookie);

            // The factory is called for each connection attempt, and every socket it makes gets a
            // 5 s keep-alive and the same cookie container.
            Func<ClientWebSocket> factory = () => new ClientWebSocket
            {
                Options = {
                    KeepAliveInterval = TimeSpan.FromSeconds(5),
                    Cookies = cookieAgent
                }
            };

            clientAgent = new WebsocketClient(url, factory);
            clientAgent.Name = "Agent";
            // Automatic reconnection and every reconnect timeout are switched off, so a lost
            // connection is never re-opened; the disconnection handler below ends the process
            // instead.
            clientAgent.IsReconnectionEnabled = false;
            clientAgent.ReconnectTimeout = null;
            clientAgent.LostReconnectTimeout = null;
            clientAgent.ErrorReconnectTimeout = null;

            // In Websocket.Client this event also fires for the first connection, so the message
            // shows up once Start succeeds.
            clientAgent.ReconnectionHappened.Subscribe(info =>
            {
                Console.WriteLine($"\x1b[32mConnected to Agent Server");
            });

            Step = 7;
            clientAgent.DisconnectionHappened.Subscribe(async info =>
            {
                // Any disconnection from the manager ends the process with exit code 0.
                Environment.Exit(0);
                Console.WriteLine("Agent Disconnection happened, type: {0}, error: {1}", info.Type, info.Exception?.Message);
            });
            Step = 8;
            // Every frame from the manager, text or not, goes to MsgWebsocketAgent.
            clientAgent.MessageReceived.Subscribe(msg => { MsgWebsocketAgent(msg); });
            Step = 9;
            await clientAgent.Start();

            // Under a debugger, a "debug" command carrying the serialized account is sent before
            // init.
            if (Debugger.IsAttached)
            {
                MessageAgent dbgMsg = new MessageAgent();
                dbgMsg.accountId = Account.Id;
                dbgMsg.cmd = "debug";
                dbgMsg.data = new Dictionary<string, object>();
                dbgMsg.data.Add("Account", JsonConvert.SerializeObject(Account));
                clientAgent.Send(JsonConvert.SerializeObject(dbgMsg));
            }

            // Init carries no data. The manager's reply comes back with the same cmd and is
            // handled by the "init" case, which calls Start.
            MessageAgent initMsg = new MessageAgent();
            initMsg.accountId = Account.Id;
            initMsg.cmd = "init";
            initMsg.data = null;
            clientAgent.Send(JsonConvert.SerializeObject(initMsg));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"StartWebsocketAgent step {Step}: {ex.Message}");
        }
    }

    /// <summary>
    /// Only public static fields can be set. The value goes to JSON and back so that a loosely
    /// typed value, such as a JObject or a long from Newtonsoft, becomes the field's declared type.
    /// Failures are printed rather than thrown, so one bad key leaves only that field unchanged.
    /// </summary>
    static void SetStaticField(Type type, string fieldName, object value)
    {
        if (type == null)
        {
            Console.WriteLine($"Class '{type}' not found.");
            return;
        }

        FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
        if (field == null)
        {
            Console.WriteLine($"Field '{fieldName}' not found in class '{type}'.");
            return;
        }

        try
        {
            string stringVal = JsonConvert.SerializeObject(value);
            var objVal = JsonConvert.DeserializeObject(stringVal, field.FieldType);
            field.SetValue(null, objVal); // Set the value of the static field
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error setting value for field '{fieldName}' in class '{type}': {ex.Message}");
        }
    }

    public static void MsgWebsocketAgent(ResponseMessage msg)
    {
        // Empty text frames are ignored, and so are messages addressed to another account id.
        if (!string.IsNullOrEmpty(msg.Text))
        {
            MessageAgent? msgAgent = JsonConvert.DeserializeObject<MessageAgent?>(msg.Text);
            if (Account.Id == msgAgent.accountId)
            {
                switch (msgAgent.cmd)
                {
                    // Each data key names a public static field of ChatM. Keys are handled in the
                    // dictionary's order.
                    case "init":
                        if (msgAgent.data != null)
                        {
                            msgAgent.data.Keys.ToList().ForEach(key =>
                            {
                                if (key == "Cfg")
                                {
                                    // Cfg also replaces ChatM.ApiSession with a new object built
                                    // from Cfg.BaseUrl. An ApiSession entry handled before Cfg
                                    // writes into the object that gets replaced here.
                                    SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                    ChatM.ApiSession = new ApiSession(ChatM.Cfg.BaseUrl);
                                }
                                else if (key == "ApiSession")
                                {
                                    // The ApiSession values are copied one by one into the current
                                    // ChatM.ApiSession. Null values are skipped, so those
                                    // properties keep their old values, and unknown keys are
                                    // ignored.
                                    var asValue = JsonConvert.SerializeObject(msgAgent.data[key]);
                                    var dicAS = JsonConvert.DeserializeObject<Dictionary<string, object>>(asValue);
                                    dicAS.Keys.ToList().ForEach(keyAS =>
                                    {
                                        if (dicAS[keyAS] != null)
                                        {
                                            if (keyAS == "SdhLogin")
                                            {
                                                // These direct casts need the JSON value to be a
                                                // boolean or a string; any other type throws, and
                                                // nothing in this method catches it.
                                                ChatM.ApiSession.SdhLogin = (bool)dicAS[keyAS];
                                            }
                                            else if (keyAS == "Cookie")
                                            {
                                                ChatM.ApiSession.Cookie = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "csrfToken")
                                            {
                                                ChatM.ApiSession.csrfToken = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "cvafName")
                                            {
                                                ChatM.ApiSession.cvafName = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "cvafValue")
                                            {
                                                ChatM.ApiSession.cvafValue = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "cvanaName")
                                            {
                                                ChatM.ApiSession.cvanaName = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "cvanaValue")
                                            {
                                                ChatM.ApiSession.cvanaValue = (string)dicAS[keyAS];
                                            }
                                            else if (keyAS == "ResponseCookie")
                                            {
                                                var respCookieValue = JsonConvert.SerializeObject(dicAS[keyAS]);
                                                // The cookie list arrives as loose JSON, so it is
                                                // re-serialized and parsed as List<Cookie>.
                                                ChatM.ApiSession.ResponseCookie = JsonConvert.DeserializeObject<List<Cookie>>(respCookieValue);
                                            }
                                        }

                                    });
                                }
                                else
                                {
                                    SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                }
                            });
                        }
                        Console.WriteLine("Getting info done. Starting...");
                        // Start runs after all keys are applied, and it runs even when init
                        // carried no data.
                        Start();
                        break;
                    case "rabbitMQBasicPublish":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("isError"))
                            {
                                // The error is logged only when isError is true, and errorMsg is
                                // read only then.
                                if ((bool)msgAgent.data["isError"])
                                {
                                    Log.Error($"rabbitMQBasicPublish Error {msgAgent.data["errorMsg"]}");
                                }
                            }
                        }
                        break;
                    case "SessionExpired":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("isError"))
                            {
                                if ((bool)msgAgent.data["isError"])
                                {
                                    Log.Error($"SessionExpired Error {msgAgent.data["errorMsg"]}");
                                }
                            }
                        }
                        break;
                    case "rabbitMQMsgQueues":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("message"))
                            {
                                // The message value is a JSON string, so it is parsed a second
                                // time into a RabbitMsg before ProcessMessage gets it.
                                RabbitMsg rabbitMsg = JsonConvert.DeserializeObject<RabbitMsg>((string)msgAgent.data["message"]);
                                ProcessMessage(rabbitMsg);
                            }
                        }
                        break;
                    case "updateSession":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("session"))
                            {
                                ChatM.ChatSessions session = JsonConvert.DeserializeObject<ChatM.ChatSessions>((string)msgAgent.data["session"]);
                                UpdateSession(session);
                            }
                        }
                        break;
                    case "updateAccount":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("account"))
                            {
                                Account account = JsonConvert.DeserializeObject<Account>((string)msgAgent.data["account"]);
                                // Only the static Account is replaced; the entry added to
                                // ChatM.Accounts at startup stays as it was.
                                Account = account;
                            }
                        }
                        break;
                    case "stop":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("account"))
                            {
                                Stop(JsonConvert.DeserializeObject<Account>((string)msgAgent.data["account"]));
                            }
                        }
                        break;
                    case "updateBot":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("account"))
                            {
                                Account account = JsonConvert.DeserializeObject<Account>((string)msgAgent.data["account"]);
                                UpdateBot(account);
                            }
                        }
                        break;
                    default: break;
                }
            }
        }
    }

    /// <summary>
    /// Account is replaced before the client is disposed, so it changes even when the dispose
    /// fails.
    /// </summary>
    public static void Stop(Account account)
    {
        var Step = 0;
        try
        {
            Account = account;
            Step = 1;
            client.Dispose();
            Step = 2;
            Console.WriteLine("Stop Account {0}", Account.Name);
        }
        catch (Exception ex)
        {
            Log.Error($"Stop step {Step}: {ex.Message}");
        }
    }

    /// <summary>
    /// Declared async void, so the caller does not wait for it. The try covers the awaited Start,
    /// so its failures are logged here. The new session, account and OlxSession are all set before
    /// the reconnect, so Start sees only the new values.
    /// </summary>
    public static async void UpdateSession(ChatM.ChatSessions session)
    {
        var Step = 0;
        try
        {
            Session = session;
            Account = session.account;
            OlxSession = JsonConvert.DeserializeObject<OlxCoIdSession>(session.data);
            Step = 1;
            Log.Information("Updating Session...");
            Step = 2;
            StopReconnectWebsocketClient();
            await Start();
        }
        catch (Exception ex)
        {
            Log.Error($"UpdateSession step {Step}: {ex.Message}");
        }
    }

    /// <summary>
    /// Step numbers run from 4 to 9 while the item is built, then 98 and 99 for the inbox copy and
    /// the publish, so a logged step shows the failing stage.
    /// </summary>
    public static async Task RabbitContact(ReceiveFromElse message, Account account, UserResponse? objUser = null, PdtResponse? objProduct = null)
    {
        int Step = 0;
        try
        {
            Step = 4;
            var queueArgs = new Dictionary<string, object>();
            // The message time-to-live comes from ChatM.RabbitExpired and is passed as a queue
            // argument.
            queueArgs.Add("x-message-ttl", ChatM.RabbitExpired);
            // Built with clientAgent and the static Account, not the account parameter. The queue
            // name is Queue_Web joined to Cfg.Rabbit_Domain with "-".
            RabbitMQAgent rabbitMQAgent = new RabbitMQAgent(clientAgent, Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, queueArgs);
            Step = 5;
            RabbitMsg queueItem = new ChatManagerShared.RabbitMsg();
            Campaign Data = new ChatManagerShared.Campaign();
            CampaignResult Detail = new ChatManagerShared.CampaignResult();
            CampaignContact Contact = new ChatManagerShared.CampaignContact();
            try
            {
                Step = 6;
                Data.Id = 0;
                Data.Name = null;
                Data.Desc = "";
                Data.Status = 0;
                Data.Start = DateTime.Now.ToUniversalTime();
                Data.End = DateTime.Now.ToUniversalTime();
                Data.ChannelId = 1532;
                Data.ChannelNm = "Olx.co.id";
                Data.AccountIds = "0";
                Data.ListIds = "0";
                var dataProduk = new Dictionary<string, object>();
                // Product details are serialized into Data.Tags; without a product, Tags is "{}".
                if (objProduct != null)
                {
                    PdtData dtPdt = objProduct.data;
                    dataProduk.Add("id", dtPdt.id);
                    dataProduk.Add("name", dtPdt.title);
                    dataProduk.Add("description", dtPdt.description);
                    dataProduk.Add("detail", dtPdt.parameters);
                    dataProduk.Add("price", dtPdt.price);
                    var imagesProduct = new List<string>();
                    // The product's images list must not be null. If it is, the inner catch logs
                    // step 6 and nothing is published.
                    foreach (var img in dtPdt.images)
                    {
                        imagesProduct.Add(img.url);
                    }
                    dataProduk.Add("images", imagesProduct);

                    // Lokasi
                    var lokasi = new List<string>();
                    // Only the first location tree is used. Its node names are joined from outer
                    // to inner, for example "A, B, C". A listing with no location gives "".
                    foreach (var loc in objProduct.metadata.locations.FirstOrDefault()?.tree ?? new List<PdtTreeItem>())
                    {
                        lokasi.Add(loc.name);
                    }

                    dataProduk.Add("location", string.Join(", ", lokasi));
                }
                Data.Tags = JsonConvert.SerializeObject(dataProduk);
                Data.Subject = "";
                Data.ShortLink = 0;
                Data.BodyType = 0;
                Data.Body = "";
                // BodyText carries the message id, or "" when that id is null.
                Data.BodyText = message.id ?? "";
                Data.BodyHtml = "";
                Data.Attachment = "[]";
                Data.DataExcel = null;
                Data.DataLookupBy = null;
                Data.ColumnExcel = "";
                Step = 7;
                Detail.Id = 0;
                Detail.CampaignId = 0;
                Detail.ContactId = 0;
                // Subject is the URL of the user's first image, or "" when there is no user or the
                // user has no images.
                Detail.Subject = objUser != null ? objUser.data.images.Count > 0 ? objUser.data.images[0].url : "" : "";
                // Voice beats image, and image beats location; everything else is text. A message
                // with both a voice URL and an image URL gets type 2. Location counts only when
                // lat is non-empty.
                Detail.BodyType = !IsNullOrEmpty(message.voice?.url) ? 2 : !IsNullOrEmpty(message.image?.url) ? 3 : !IsNullOrEmpty(message.location?.lat) ? 9 : 1;
                if (Detail.BodyType == 1)
                {
                    Detail.Body = message.body;
                }
                else if (Detail.BodyType == 2)
                {
                    // Voice and image become the same attachment JSON: the URL goes in Filename,
                    // and OriginalName and FileSize are left empty.
                    var attachment = new Dictionary<string, object>();
                    attachment.Add("Filename", message.voice.url);
                    attachment.Add("OriginalName", "");
                    attachment.Add("FileSize", "");
                    Detail.Body = JsonConvert.SerializeObject(attachment);
                }
                else if (Detail.BodyType == 3)
                {
                    var attachment = new Dictionary<string, object>();
                    attachment.Add("Filename", message.image.url);
                    attachment.Add("OriginalName", "");
                    attachment.Add("FileSize", "");
                    Detail.Body = JsonConvert.SerializeObject(attachment);
                }
                else if (Detail.BodyType == 9)
                {
                    // A location goes into Data.BodyHtml as lat, lng and a null file, so
                    // Detail.Body stays unset for type 9.
                    var MsgLokasi = new Dictionary<string, object>();
                    MsgLokasi.Add("lat", message.location.lat);
                    MsgLokasi.Add("lng", message.location.lon);
                    MsgLokasi.Add("file", null);
                    Data.BodyHtml = JsonConvert.SerializeObject(MsgLokasi);
                }
                Detail.Status = 1;
                Detail.Tags = "";
                Detail.IsRead = 0;
                Detail.ReadDate = null;
                Detail.Created = DateTime.Now.ToUniversalTime();
                Detail.Sent = null;
                Detail.Up = DateTime.Now.ToUniversalTime();
                // ProcessBy takes the account parameter, not the static Account.
                Detail.ProcessBy = account.Id;
                Detail.Note = null;
                Step = 8;
                Contact.Id = 0;
                // With both a user and a product, the name is "user[title]"; for example, user "A"
                // and product "B" give "A[B]". A user alone gives just the name, and no user gives
                // "".
                Contact.Name = objUser != null ? objProduct != null ? objUser.data.name + "[" + objProduct.data.title + "]" : objUser.data.name : "";
                Contact.Phone = null;
                Contact.Email = null;
                Contact.ExtId = null;
                Contact.Username = null;
                Contact.AccesHash = null;
                Step = 9;
                queueItem.Id = IdGenerator2.NextId();
                queueItem.TenantId = ChatM.CurrentUser.TenantId;
                queueItem.Secret = ChatM.CurrentUser.Secret;
                queueItem.Cmd = "Contact";
                queueItem.Source = "InboxCRM";
                // Keeps the part of from before its first underscore and, when there is a product,
                // appends "_" and the product id: "123_456" with product 789 gives "123_789". A
                // from with no underscore is used whole.
                queueItem.SenderId = objProduct != null ? message.from.Split("_")[0] + "_" + objProduct.data.id : message.from.Split("_")[0];
                queueItem.SenderName = objUser != null ? objProduct != null ? objUser.data.name + "[" + objProduct.data.title + "]" : objUser.data.name : "";
                queueItem.ToId = objProduct != null ? message.to.Split("_")[0] + "_" + objProduct.data.id : message.to.Split("_")[0];
                // ToName is the logged-in user's name, or "" when objUserLogin is null.
                queueItem.ToName = objUserLogin != null ? objUserLogin.name : "";
                queueItem.Data = Data;
                queueItem.Detail = Detail;
                queueItem.Created = DateTime.Now.ToUniversalTime();
                queueItem.Contact = Contact;
            }
            catch (Exception ex)
            {
                // Any failure while building the item is logged with its step, and the method
                // returns without publishing.
                Log.Error($"RabbitContact step {Step}: {ex.Message}");
                return;
            }

            Step = 98;
            // The inbox gets a copy only when Bot exists and the account parameter has BotActive
            // equal to 1. The text is the voice or image URL, "lat: x\nlon: y" for a location, or
            // the body.
            if (Bot != null && account.BotActive == 1)
            {
                int type = Detail.BodyType;
                Inbox.AddMessage(queueItem.SenderId, queueItem.SenderName, type == 2 ? message.voice.url : type == 3 ? message.image.url : type == 9 ? "lat: " + message.location?.lat + "\nlon: " + message.location?.lon : message.body, "text");
            }
            Step = 99;
            // The arguments follow RabbitMQ's default-exchange form, with an empty exchange and
            // the queue name as routing key, and the whole queue item is the JSON payload.
            rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(queueItem));
        }
        catch (Exception ex)
        {
            Log.Error($"RabbitContact step {Step}: {ex.Message}");
        }

    }
}
