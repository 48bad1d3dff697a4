/*
 * Sets up and runs one chat account's websocket session. Start tears down any previous client,
 * resets logging, saves the session, and creates the Outbox and Inbox once, wiring their send
 * delegates to this class's senders. It then optionally initialises the chatbot and builds a
 * non-reconnecting WebsocketClient whose reconnection, disconnection and message streams drive
 * Open, recovery and PesanMasuk. Recovery after a drop runs through ReconnectWebsocketClient under
 * a fresh cancellation token, not through the library. ProcessMessage turns queued web messages
 * into Outbox entries, sendMessage delivers bot answers directly through the same senders, and
 * UpdateBot rebuilds or clears the bot when the account changes.
 */
using System.Net.WebSockets;
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using Websocket.Client;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using System.Web;
using ElmeMex.Models.Rabbit;
using System.Reactive.Linq;

namespace ElmeMex
{
    public partial class Program
    {
        public static async Task Start()
        {
            // step records how far Start has got, so the single catch at the end can log the stage
            // that threw; it is advanced before each block that can fail.
            int step = 0;
            try
            {
                // A client left from an earlier Start is stopped and then disposed before a new
                // one is built. Each call has its own catch, so a failed stop still lets dispose
                // run, and the field is nulled either way.
                if (client is not null)
                {
                    try
                    {
                        if (client.IsRunning)
                            await client.StopOrFail(WebSocketCloseStatus.NormalClosure, "Stopping");
                    }
                    catch (Exception ex) { }
                    try
                    {
                        client.Dispose();
                    }
                    catch (Exception ex) { }
                    client = null;
                }
                // The global logger is replaced on every start with the account's agent, and the
                // factory below wraps it so the websocket library logs to the same sink.
                Log.Logger = ChatM.GetSerilogsAgent("OlxCoId", Account.Name);
                step = 1;
                SerilogLoggerFactory factory = new(Log.Logger);
                try
                {
                    // The session is written as JSON under PathSessions, named by account Id; a
                    // write failure is only logged and start carries on.
                    File.WriteAllText($"{ChatM.PathSessions}ChatOlxCoId-{Account.Id}.json", JsonConvert.SerializeObject(Session));
                }
                catch (Exception ex)
                {
                    Log.Error("Error save session to json file, {0}", ex.Message);
                }
                // Outbox and Inbox survive restarts because they are created only when null, so
                // the intervals and delegates set by the first Start stay in force even if Session
                // changes later.
                if (Outbox == null)
                {
                    Outbox = new OlxCoIdOutbox(Account, Session.IntervalMin, Session.IntervalMax);
                    Outbox.sendMessageText = SendMessageText;
                    Outbox.sendMessageImg = SendMessageImage;
                    Outbox.sendMessageAudio = SendMessageAudio;
                }
                if (Inbox == null)
                {
                    Inbox = new AxInbox(Account);
                    Inbox.sendMessage = sendMessage;
                    Inbox.rabbitAccountBOT = RabbitAccountBOT;
                }
                step = 2;
                Log.Debug("|=======================|");
                Log.Debug("|       CHAT OLX        |");
                Log.Debug("|=======================|");
                if (Account.BotActive == 1)
                {
                    // The bot is set up once per process here, and again at the next start if its
                    // setup failed. Later changes to the bot go through UpdateBot.
                    if (Bot2 == null)
                    {
                        Log.Debug("Init bot...");
                        Bot = new Chatbot(Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel, Account.BotUsername, Account.BotPassword, Account.BotOptions, Account.Channel);
                        var botInit = await Bot.BotInit();
                        Bot2 = Bot;
                        Inbox.botProcess = Bot2.BotProcess;
                        if (botInit.IsError)
                        {
                            Log.Error(botInit.ErrMsg);
                            Bot = null;
                            Bot2 = null;
                        }
                        else
                            Log.Debug(botInit.Output);
                    }
                }
                #region run webface
                step = 3;
                var logger = factory.CreateLogger<WebsocketClient>();
                // Every ClientWebSocket the client creates through this factory gets a 5-second
                // keep-alive interval.
                Func<ClientWebSocket> socketFactory = () => new ClientWebSocket()
                {
                    Options =
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(5),
                    }
                };
                step = 4;
                var url = new Uri(OlxAddress(WsUrl));
                step = 5;
                // Library reconnection and all its timeouts are switched off, so a dropped link
                // stays down until the DisconnectionHappened handler below starts this class's own
                // reconnect loop.
                client = new WebsocketClient(url, socketFactory)
                {
                    Name = "",
                    IsReconnectionEnabled = false,
                    ReconnectTimeout = null,
                    LostReconnectTimeout = null,
                    ErrorReconnectTimeout = null
                };
                step = 6;
                // Fires on every successful connection, the first one included. It clears both
                // reconnect flags and, if the client is still running, runs Open through Task.Run
                // so that Open does not execute inside the subscription callback.
                client.ReconnectionHappened.Subscribe(async info =>
                {
                    {
                        IsRunningReconnect = false;
                        isReconnecting = false;
                        Log.Information("\x1b[92mConnected to Socket \x1b[97m");
                        if (client.IsRunning)
                        {
                            await Task.Run(() => Open(client));
                        }
                    }
                });
                step = 7;
                // For any disconnect that was not requested by the user (a stop, or the dispose in
                // Program.Stop), recovery starts only if a message had been received since the last
                // drop. IsConnected is cleared at once, so repeated disconnect events start a
                // single reconnect loop.
                client.DisconnectionHappened.Subscribe(info =>
                {
                    // Every disconnect, whether requested or not, cancels the ping loop, resets
                    // CountPing to 2 and reports the agent as ready but expired.
                    cancellationTokenSourcePing.Cancel();
                    CountPing = 2;
                    SendChangeStatus(new ChatM.ObsalinAgent()
                    {
                        IsReady = true,
                        IsExpired = true
                    });
                    Log.Warning("\x1b[91mSocket Disconnected,\x1b[97m type: {type} {1}", info.Type, info.Exception?.Message);
                    if (info.Type != DisconnectionType.ByUser && info.Type != DisconnectionType.Exit)
                    {
                        if (IsConnected)
                        {
                            IsConnected = false;
                            isReconnecting = true;
                            SendSessionExpired();
                            StopReconnectWebsocketClient();
                            cancellationTokenSourceReconnect = new CancellationTokenSource();
                            ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
                            // The session-expired email goes out on the first drop, then at most
                            // once per six hours. For example, after a mail at 10:00, a drop at
                            // 15:00 sends nothing, since 16:00 is not yet past, but a drop at
                            // 16:30 sends again.
                            if (emailCount == 0)
                            {
                                emailCount++;
                                lastEmail = DateTime.Now;
                                EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, Account);
                            }
                            else
                            {
                                var lastEmailCheck = lastEmail.AddHours(6);
                                if (lastEmailCheck < DateTime.Now)
                                {
                                    emailCount++;
                                    lastEmail = DateTime.Now;
                                    EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, Account);
                                }
                            }
                            
                        }
                    }
                });
                step = 8;
                // Any incoming frame marks the link as live, which is what arms recovery in the
                // disconnect handler; the frame and the account then go to PesanMasuk.
                client.MessageReceived.Subscribe(msg =>
                {
                    IsConnected = true;
                    PesanMasuk(msg, Account);
                });
                step = 9;
                #endregion
                try
                {
                    // If connecting fails, the status is set to expired. The error is logged and a
                    // reconnect loop started only when IsConnected is still set from an earlier
                    // session, so a start that has never received a message does neither here.
                    await client.StartOrFail();
                }
                catch (Exception ex)
                {
                    SendChangeStatus(new ChatM.ObsalinAgent()
                    {
                        IsReady = true,
                        IsExpired = true
                    });
                    if (IsConnected)
                    {
                        IsConnected = false;
                        Log.Error("Cant Start Websocket {0}", ex.Message);
                        StopReconnectWebsocketClient();
                        cancellationTokenSourceReconnect = new CancellationTokenSource();
                        ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
                    }
                }
                step = 10;
                // Start blocks for up to 10 seconds or until ExitEvent is signalled, then returns
                // while the client keeps running on its own.
                ExitEvent.WaitOne(10000);
            }
            catch (Exception ex)
            {
                Log.Error($"Start step {step}: {ex.Message}");
            }

        }
        /// <summary>
        /// Hands a reply or campaign message from the web queue to the Outbox. ToId is
        /// "{buyer}_{item}"; Detail.Body is the text for BodyType 1, else the file JSON
        /// {Filename, ...} that the Rabbit methods write, and a file whose extension is in
        /// extAudio goes as voice, any other as an image. A campaign message carries its campaign
        /// in Detail.CampaignId, its result in Detail.Id and the sending account in
        /// Detail.ProcessBy.
        /// </summary>
        public static void ProcessMessage(RabbitMsg rabbitMsg)
        {
            int step = 0;
            try
            {
                step = 1;
                CampaignResult detail = rabbitMsg.Detail;
                string body = detail.Body;
                string type = "text";
                if (detail.BodyType != 1)
                {
                    step = 2;
                    // For files, only the Filename entry becomes the url to send, while the raw
                    // Detail.Body JSON is passed along too. Bad JSON, a missing key or a relative
                    // url throws and is logged at step 2.
                    body = JsonConvert.DeserializeObject<Dictionary<string, string>>(detail.Body)["Filename"];
                    // The extension is lowercased before the lookup: a url ending in "/a.OGG"
                    // yields ".ogg", which is sent as voice if extAudio holds it and as an image
                    // otherwise.
                    type = extAudio.Contains(Path.GetExtension(new Uri(body).AbsolutePath).ToLower()) ? "voice" : "image";
                }
                step = 3;
                // Each queued entry gets a new Guid, and ToId passes through unchanged as the
                // "{buyer}_{item}" target.
                Outbox.AddMessage(new OlxCoIdOutboxMessage(rabbitMsg.ToId, type, body, detail.Body, detail.CampaignId, detail.Id, detail.ProcessBy, Guid.NewGuid().ToString()));
            }
            catch (Exception ex)
            {
                Log.Error($"ProcessMessage step {step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends one bot answer to the buyer (to is "{buyer}_{item}"), as the Outbox sends: text as
        /// it is, an image downloaded from its url first.
        /// </summary>
        public static async Task sendMessage(string to, string message, string type)
        {
            int step = 0;
            try
            {
                // Any type other than "image", voice included, is sent as text.
                if (type == "image")
                {
                    step = 1;
                    // The download happens first, so a failed download throws at step 1 and
                    // nothing is sent.
                    var (resultFile, handler) = await OlxCoIdOutbox.Download(message);
                    step = 2;
                    await SendMessageImage(resultFile, handler, to, message, message, 0, 0, 0, Guid.NewGuid().ToString());
                }
                else
                {
                    step = 3;
                    await SendMessageText(to, message, 0, 0, 0, Guid.NewGuid().ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Error($"sendMessage step {step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the new Account and rebuilds the bot from it, or drops the bot when BotActive is
        /// not 1. Unlike Start, it does not check Bot2 first, so an active account always gets a
        /// fresh Chatbot. Because it is async void, callers cannot await it, and failures surface
        /// only through the catch below.
        /// </summary>
        public static async void UpdateBot(Account account)
        {
            int step = 0;
            try
            {
                // Account is replaced before the bot check, so later reads of Account in this
                // class see the new values even when bot setup fails.
                Account = account;
                step = 1;
                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    // Bot2 and Inbox.botProcess are assigned before the result is checked; on an
                    // error, both bot references are then cleared.
                    var botInit = await Bot.BotInit();
                    Bot2 = Bot;
                    Inbox.botProcess = Bot2.BotProcess;
                    if (botInit.IsError)
                    {
                        Log.Error("{0}", botInit.ErrMsg);
                        Bot = null;
                        Bot2 = null;
                    }
                    else
                        Log.Debug("{0}", botInit.Output);
                }
                else
                {
                    Bot = null;
                    Bot2 = null;
                    Log.Debug("Successfully deactivated bot");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"UpdateBot step {step}: {ex.Message}");
            }
         }
    }
}
