/*
 * Runs one side of a chat session over a websocket, using XMPP stanzas. PesanMasuk handles each
 * incoming stanza in turn: stream features lead to login, success reopens the stream, features
 * with bind bind a resource, and the bind result starts pinging and marks the agent ready.
 * Incoming messages that have content are turned into typed objects, given user and item details
 * fetched from the marketplace REST API, and passed to the Rabbit methods. SendMessageText and
 * SendMessageAudio build outgoing message stanzas of the same shape. Both check the shared
 * isReconnecting flag before sending, report campaign results through Api, and pass each campaign
 * message they send into the queue as the account's own message.
 */
using System.Reactive.Linq;
using ChatManagerShared;
using Websocket.Client;
using System.Xml.Linq;
using System.Xml.XPath;
using static ChatManagerShared.ChatM;
using ChatManagerShared.LogV2;
using Formatting = Newtonsoft.Json.Formatting;
using Log = Serilog.Log;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web;
using System.Net.Http.Json;
using ElmeMex.Models.Rabbit;

namespace ElmeMex
{
    public partial class Program
    {
        public static OlxCoIdOutbox Outbox = null;
        public static Chatbot Bot = null;
        public static Chatbot Bot2 = null;
        public static AxInbox Inbox = null;

        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;

        public static ChatSessions Session = new ChatSessions();

        /// <summary>
        /// Its ct value is the bearer token that GetOlx attaches to every marketplace API request.
        /// </summary>
        public static OlxCoIdSession OlxSession = new OlxCoIdSession();
        /// <summary>
        /// Created unsignalled, so any Wait on it blocks until Set is called.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

        public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();

        public static string[] extAudio = new string[] { ".mp3", ".wav", ".ogg", ".flac", ".aac", ".mpga" };

        //Handle Lost Connection
        static bool isReconnecting = false;
        static int reconnectCount = 0;
        /// <summary>
        /// PesanMasuk sets this to false once a resource bind succeeds.
        /// </summary>
        public static bool IsExpired = false;

        //Handle Websocket Problem
        static int TimeReconnected = 15;
        static int MaxReconnected = 3;
        static int CountReconnected = 0;
        static bool IsRunningReconnect = false;
        static bool IsConnected = true;
        static CancellationTokenSource cancellationTokenSourceReconnect = new CancellationTokenSource();
        /// <summary>
        /// PesanMasuk replaces this with a new source on every successful bind and hands the new
        /// token to StartSendingPing.
        /// </summary>
        static CancellationTokenSource cancellationTokenSourcePing = new CancellationTokenSource();
        static int CountPing = 2;
        //End of Handle Websocket Problem

        /// <summary>
        /// Handles one stanza from the chat. The stream-level ones drive the login: features with
        /// SASL mechanisms log in, success restarts the stream, features with bind bind a
        /// resource, and the bind result makes the agent ready. A SASL failure means the session
        /// has expired. A message with content becomes an inbox item on the web queue.
        /// </summary>
        public static async void PesanMasuk(ResponseMessage msg, Account account)
        {
            // Records how far processing got, so the error log names the failing stage.
            int Step = 0;
            try
            {
                Step = 1;
                // Text that is not well-formed XML throws here and is logged as step 1.
                XElement stanza = XElement.Parse(msg.Text);
                // Only the local name is matched, so the stanza's namespace prefix does not
                // matter; any other stanza kind is ignored.
                switch (stanza.Name.LocalName)
                {
                    case "features":
                        Step = 2;
                        // The local-name() tests match child elements in any namespace; a features
                        // stanza with neither mechanisms nor bind does nothing.
                        if (stanza.XPathSelectElement("*[local-name()='mechanisms']") != null)
                            Login(client);
                        else if (stanza.XPathSelectElement("*[local-name()='bind']") != null)
                            JabberClientResourceInit(client);
                        break;
                    case "success":
                        Step = 3;
                        // After SASL success the stream has to be opened again before the server
                        // sends the bind features.
                        Open(client);
                        break;
                    case "failure":
                        Step = 4;
                        // The agent is reported ready but expired, so the status shows the session
                        // needs renewing and not that the agent is down.
                        SendChangeStatus(new ObsalinAgent() { IsReady = true, IsExpired = true });
                        SendSessionExpired();
                        break;
                    case "iq":
                        // Only the reply that carries bind/jid is acted on; other iq stanzas, such
                        // as ping replies, fall through.
                        if (stanza.XPathSelectElement("*[local-name()='bind']/*[local-name()='jid']") != null)
                        {
                            Step = 5;
                            JabberClientResource(client);
                            IsExpired = false;
                            // A fresh token source is made on each bind, so pinging starts again
                            // whenever the session is re-established.
                            cancellationTokenSourcePing = new CancellationTokenSource();
                            StartSendingPing(client, cancellationTokenSourcePing.Token);
                            SendChangeStatus(new ObsalinAgent() { IsReady = true, IsExpired = false });
                        }
                        break;
                    case "message":
                        Step = 6;
                        // The final true omits the root object, so the JSON holds the message's
                        // attributes and children directly, matching the ReceiveFrom* models.
                        string json = JsonConvert.SerializeXNode(stanza, Formatting.None, true);
                        // A message wrapped in sent/forwarded/message is a carbon copy of a
                        // message this account sent from elsewhere (XMPP message carbons).
                        if (stanza.XPathSelectElement("*[local-name()='sent']/*[local-name()='forwarded']/*[local-name()='message']") != null)
                        {
                            Step = 7;
                            ReceiveFromMe objMsg = JsonConvert.DeserializeObject<ReceiveFromMe>(json);
                            // For the account's own message the other party is the to address, so
                            // the user lookup below uses mine.to.
                            ReceiveFromMeMessage mine = objMsg.sent.forwarded.message;
                            // Only the body, voice URL, image URL and latitude are checked; a
                            // stanza with none of them is dropped.
                            if (HasContent(mine.body, mine.voice?.url, mine.image?.url, mine.location?.lat))
                                await RabbitAccount(objMsg, account, "0", 0, false, await GetOlxUser(mine.to), await GetOlxProduct(mine.extras?.itemId));
                        }
                        else
                        {
                            Step = 8;
                            // For an incoming message the other party is the sender, so the lookup
                            // uses message.from.
                            ReceiveFromElse message = JsonConvert.DeserializeObject<ReceiveFromElse>(json);
                            // The user and item lookups are awaited one after the other before
                            // queueing, and either one may give null.
                            if (HasContent(message.body, message.voice?.url, message.image?.url, message.location?.lat))
                                await RabbitContact(message, account, await GetOlxUser(message.from), await GetOlxProduct(message.extras?.itemId));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; because the method is async void, nothing is passed back
                // to the websocket caller.
                Log.Error($"PesanMasuk step {Step}: {ex.Message}");
            }
        }

        /// <summary>Chat markers and chat states carry none of these, and are not queued.</summary>
        static bool HasContent(params string[] parts) => parts.Any(part => !IsNullOrEmpty(part));

        /// <summary>The profile of the user whose id stands before "_" in the JID.</summary>
        static Task<UserResponse?> GetOlxUser(string jid) => GetOlx<UserResponse>($"https://www.olx.co.id/api/users/{jid.Split("_")[0]}");

        /// <summary>
        /// A null item id returns null without a request. For example, GetOlxUser("12345_678@host")
        /// asks for user "12345", the part before the first underscore.
        /// </summary>
        static async Task<PdtResponse?> GetOlxProduct(string? itemId) => itemId == null ? null : await GetOlx<PdtResponse>($"https://www.olx.co.id/api/v2/items/{itemId}");

        /// <summary>
        /// Reads one object from the marketplace's REST API with the session's token. A failed
        /// lookup is logged and gives null, which the Rabbit methods allow.
        /// </summary>
        static async Task<T?> GetOlx<T>(string url) where T : class
        {
            // A new HttpClient is made and disposed for each call.
            try
            {
                using HttpClient http = new HttpClient();
                // The token is read at call time, so a session refresh takes effect on the next
                // lookup.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", OlxSession.ct);
                // The URL goes through OlxAddress before the request is made.
                HttpResponseMessage res = await http.GetAsync(OlxAddress(url));
                // Any status outside 2xx is logged as a warning and gives null without reading the
                // body.
                if (!res.IsSuccessStatusCode)
                {
                    Log.Warning("GetOlx {0}: Code {1}", url, res.StatusCode);
                    return null;
                }
                // A body of JSON null also gives null here.
                return JsonConvert.DeserializeObject<T>(await res.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                // Network and JSON errors are logged without the stack trace and give null.
                Log.Error($"GetOlx {url}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends a chat message to To ("{userId}_{itemId}") carrying content (the type element), as
        /// SendMessageAudio does: a campaign send is reported Sent and queued as an Account item,
        /// and while a reconnect runs the message comes back as a Failed item instead. Returns
        /// whether it was handed to the socket.
        /// </summary>
        static async Task<bool> SendChat(string To, string from, string to, string type, string id, string body, XElement content, ReceiveFromMeImage image, string Msg, long CampaignId, long CampaignResultId, long SenderAccountId)
        {
            // To must contain an underscore, or this index throws. For example, "123_456" gives
            // itemId "456".
            string itemId = To.Split("_")[1];
            XNamespace jabberClientNamespace = "jabber:client";
            XNamespace chatMarkersNamespace = "urn:xmpp:chat-markers:0";
            XNamespace xmppExtrasNamespace = "urn:xmpp:extras";
            // The markable element sets xmlns explicitly so it serializes in the chat-markers
            // namespace. The caller's content element comes last.
            XElement message = new XElement(jabberClientNamespace + "message",
                new XAttribute("to", to),
                new XAttribute("from", from),
                new XAttribute("type", type),
                new XAttribute("id", id),
                new XElement(jabberClientNamespace + "body", body),
                new XElement(chatMarkersNamespace + "markable", new XAttribute("xmlns", chatMarkersNamespace)),
                new XElement(xmppExtrasNamespace + "extras",
                    new XAttribute("itemId", itemId),
                    new XAttribute("creation_source", "panamera"),
                    new XAttribute("app_key", "panamera")),
                content);

            // The stanza has been built but is not sent. RabbitAccountFailed gets the message id
            // and, as its boolean, whether image is null.
            if (isReconnecting)
            {
                await RabbitAccountFailed(To, null, Msg, Account.Id, image == null, CampaignId, "Session Expired, please update your session", id);
                return false;
            }
            // DisableFormatting keeps the stanza on one line with no added whitespace.
            client.Send(message.ToString(SaveOptions.DisableFormatting));
            // Logs the user id and the content element's local name, for example "123 - text".
            Log.Debug("Send to: " + To.Split("_")[0] + " - " + content.Name.LocalName);

            //Update Blast
            if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
            {
                // The campaign result is reported Sent before the queue forward, so a failing
                // forward does not undo the report.
                await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Sent", "");
                // The sent stanza is rebuilt as a carbon-shaped ReceiveFromMe, so it goes into the
                // queue the same way PesanMasuk passes on the account's own messages.
                ReceiveFromMe objMsg = new ReceiveFromMe()
                {
                    sent = new ReceiveFromMeSent()
                    {
                        forwarded = new ReceiveFromMeForwarded()
                        {
                            message = new ReceiveFromMeMessage()
                            {
                                body = body,
                                from = from,
                                to = to,
                                id = id,
                                type = type,
                                extras = new ReceiveFromMeExtras() { itemId = itemId, creation_source = "panamera", app_key = "panamera" },
                                image = image
                            }
                        }
                    }
                };
                // No user lookup is made; the product carries only the item id taken from To.
                await RabbitAccount(objMsg, Account, "0", 0, false, null, new PdtResponse() { data = new PdtData() { id = itemId } });
            }
            // True means the stanza went to the socket, whether or not this was a campaign send.
            return true;
        }

        #region Sending Text
        /// <summary>
        /// Returns the SendText that was sent, or null when reconnecting or when an exception is
        /// caught.
        /// </summary>
        public async static Task<object> SendMessageText(string To, string Msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdPesanOlx = null)
        {
            // Step is logged on failure: 1 means building the addresses (for example, To without
            // an underscore), 2 means building or sending the stanza.
            int Step = 0;
            SendText Hasil = null;
            try
            {
                Step = 1;
                // To must hold "{userId}_{itemId}", as for SendMessageAudio.
                SendText SendText = new SendText()
                {
                    from = objUserLogin.id + "_olxid@olxid",
                    to = To.Split("_")[0] + "_olxid@olxid",
                    type = "chat",
                    id = IdPesanOlx ?? Guid.NewGuid().ToString(),
                    body = Msg
                };

                Step = 2;
                XNamespace xmppTypeNamespace = "urn:xmpp:type";
                // The empty text element in urn:xmpp:type marks the message as plain text.
                XElement text = new XElement(xmppTypeNamespace + "text", new XAttribute("xmlns", xmppTypeNamespace));
                // No image is passed, so when reconnecting SendChat passes true to
                // RabbitAccountFailed.
                if (await SendChat(To, SendText.from, SendText.to, SendText.type, SendText.id, SendText.body, text, null, Msg, CampaignId, CampaignResultId, SenderAccountId))
                    Hasil = SendText;
            }
            catch (Exception ex)
            {
                // This also runs if the exception comes after SendChat reported Sent, for example
                // from RabbitAccount, so that result then also gets a Failed report.
                if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
                    await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Failed", "Sending message is failed");
                Log.Error($"SendMessageText step {Step}: {ex.Message}");
            }
            return Hasil;
        }
        #endregion

        #region Sending Audio
        /// <summary>
        /// resultFile is the already-fetched audio response. UrlAudio is used only for its file
        /// name and extension, and To follows the same "{userId}_{itemId}" rule.
        /// </summary>
        public async static Task<object> SendMessageAudio(HttpResponseMessage resultFile, HttpClientHandler clientHandler, string To, string UrlAudio, string Msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdPesanOlx = null)
        {
            int Step = 0;
            SendVoice Hasil = null;
            try
            {
                #region first upload to panamera service
                Step = 1;
                // The caller's handler is used, so its settings also apply to the upload request.
                HttpClient httpClient = new HttpClient(clientHandler);
                httpClient.DefaultRequestHeaders.Add("X-Chat-Request-Id", "YOUR_CHAT_REQUEST_ID");
                Step = 2;
                var formData = new MultipartFormDataContent();
                // The whole audio file is read into memory before upload.
                var byteArrayFile = await resultFile.Content.ReadAsByteArrayAsync();
                var fileContent = new ByteArrayContent(byteArrayFile);
                Step = 3;
                var ext = Path.GetExtension(UrlAudio).Replace(".", "");
                // A name with no extension is uploaded as wav.
                if (string.IsNullOrEmpty(ext)) ext = "wav";
                Step = 4;
                var fileName = Path.GetFileName(UrlAudio);
                // For example, "clip" with ext "wav" becomes "clip.wav". The check looks for
                // ".ext" anywhere in the name.
                if (!fileName.Contains("." + ext)) fileName = fileName + "." + ext;
                Step = 5;
                // The content type is built from the extension, for example "audio/mp3".
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("audio/" + ext);
                // The upload endpoint receives the file in the "voice" form field.
                formData.Add(fileContent, "voice", fileName);

                Step = 6;
                string urlUploadFile = OlxAddress("https://xchat.olx.co.id/service/voice");
                var resultUpload = await httpClient.PostAsync(urlUploadFile, formData);

                Step = 7;
                if (resultUpload.IsSuccessStatusCode)
                {
                    Step = 8;
                    string responseUploadFile = await resultUpload.Content.ReadAsStringAsync();

                    Step = 9;
                    // The response is read dynamically, and only its url property is used. If it
                    // deserializes to null, nothing is sent, logged or reported, and the method
                    // returns null.
                    dynamic rsUpload = JsonConvert.DeserializeObject<dynamic>(responseUploadFile);
                    if (rsUpload != null)
                    {
                        #endregion
                        #region Send Message
                        Step = 10;
                        // The body is fixed text; the uploaded file's URL goes in the voice
                        // element.
                        SendVoice SendVoice = new SendVoice()
                        {
                            from = objUserLogin.id + "_olxid@olxid",
                            to = To.Split("_")[0] + "_olxid@olxid",
                            type = "chat",
                            id = IdPesanOlx ?? Guid.NewGuid().ToString(),
                            body = @"Pesan suara baru diterima. Perbarui aplikasi untuk mendengarkan!",
                            extras = new SendVoiceExtras()
                            {
                                itemId = To.Split("_")[1],
                                creation_source = "panamera",
                                app_key = "panamera"
                            },
                            voice = new SendVoiceVoice()
                            {
                                url = rsUpload.url
                            }
                        };

                        Step = 11;
                        XNamespace jabberClientNamespace = "jabber:client";
                        XNamespace chatMarkersNamespace = "urn:xmpp:chat-markers:0";
                        XNamespace xmppExtrasNamespace = "urn:xmpp:extras";
                        XNamespace xmppTypeNamespace = "urn:xmpp:type";

                        // Same message shape as SendChat, with a voice element in urn:xmpp:type
                        // that carries the uploaded URL as its content.
                        XDocument xmlDocument = new XDocument(
                            new XElement(jabberClientNamespace + "message",
                                new XAttribute("to", SendVoice.to),
                                new XAttribute("from", SendVoice.from),
                                new XAttribute("type", SendVoice.type),
                                new XAttribute("id", SendVoice.id),
                                new XElement(jabberClientNamespace + "body", SendVoice.body),
                                new XElement(chatMarkersNamespace + "markable", new XAttribute("xmlns", chatMarkersNamespace)),
                                new XElement(xmppExtrasNamespace + "extras",
                                    new XAttribute("itemId", SendVoice.extras.itemId),
                                    new XAttribute("creation_source", SendVoice.extras.creation_source),
                                    new XAttribute("app_key", SendVoice.extras.app_key)),
                                new XElement(xmppTypeNamespace + "voice",
                                    new XAttribute("xmlns", xmppTypeNamespace),
                                    new XAttribute("url", SendVoice.voice.url))
                            )
                        );

                        Step = 12;
                        // When a reconnect is running the upload has already been done, but the
                        // stanza is not sent.
                        if (!isReconnecting)
                        {
                            // The XDocument has no declaration, so only the message element is
                            // written.
                            client.Send(xmlDocument.ToString(SaveOptions.DisableFormatting));
                            Log.Debug("Send to: " + To.Split("_")[0] + " - Audio");

                            //Update Blast
                            if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
                            {
                                // The campaign report is awaited before the queue forward, so an
                                // exception here leaves the message sent but never forwarded, and
                                // Hasil stays null.
                                await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Sent", "");
                                Step = 13;
                                //Send Chat
                                ReceiveFromMe objMsg = new ReceiveFromMe()
                                {
                                    sent = new ReceiveFromMeSent()
                                    {
                                        forwarded = new ReceiveFromMeForwarded()
                                        {
                                            message = new ReceiveFromMeMessage()
                                            {
                                                body = SendVoice.body,
                                                from = objUserLogin.id + "_olxid@olxid",
                                                to = To.Split("_")[0] + "_olxid@olxid",
                                                id = SendVoice.id,
                                                type = "chat",
                                                extras = new ReceiveFromMeExtras()
                                                {
                                                    itemId = To.Split("_")[1],
                                                    creation_source = "panamera",
                                                    app_key = "panamera"
                                                },
                                            }
                                        }
                                    }
                                };

                                Step = 14;
                                ReceiveFromMeVoice objAudio = new ReceiveFromMeVoice()
                                {
                                    url = SendVoice.voice.url
                                };
                                // The voice URL is attached so the queued copy points at the same
                                // uploaded file.
                                objMsg.sent.forwarded.message.voice = objAudio;

                                Step = 15;
                                // As in SendChat, the product carries only the item id and there
                                // is no user lookup.
                                PdtResponse objProduct = new PdtResponse()
                                {
                                    data = new PdtData()
                                    {
                                        id = To.Split("_")[1]
                                    }
                                };

                                Step = 16;

                                await RabbitAccount(objMsg, Account, "0", 0, false, null, objProduct);
                            }
                            // Hasil is set only after a send attempt on a live connection; in
                            // every failure path the caller gets null.
                            Hasil = SendVoice;
                        }
                        else
                        {
                            // Unlike SendChat, no message id is passed to the failed item.
                            await RabbitAccountFailed(To, null, Msg, Account.Id, true, CampaignId, "Session Expired, please update your session", null);
                        }
                        #endregion
                    }
                }
                else
                {
                    //Update Blast
                    if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
                    {
                        // A failed upload is reported only for campaign sends; the log below runs
                        // in every case.
                        await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Failed", "Sending message is failed");
                    }

                    // The response body is read again here so the log records what the upload
                    // service returned.
                    Log.Error($"SendMessageAudio step {Step}: Code {resultUpload.StatusCode}, Content {await resultUpload.Content.ReadAsStringAsync()}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; a campaign result is reported failed.
                if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
                    await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Failed", "Sending message is failed");
                // Only the exception message is logged, together with the last Step reached.
                Log.Error($"SendMessageAudio step {Step}: {ex.Message}");
            }
            // Null unless the stanza was sent on a live connection and any campaign forwarding
            // finished.
            return Hasil;
        }
        #endregion
    }
}
