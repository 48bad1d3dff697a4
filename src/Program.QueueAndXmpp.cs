/*
 * Builds queue items that describe chat messages and publishes them as JSON to a RabbitMQ queue
 * named from ChatM settings, and drives an XMPP session over a websocket client: stream open, SASL
 * PLAIN login, resource bind, setup queries, keep-alive pings, reconnects with growing delays, and
 * a repeating session-expired notice on the agent channel. The three publishers fill the same
 * RabbitMsg shape (Campaign, CampaignResult, CampaignContact) with incoming, bot or failed
 * messages, tag it with Cmd "Account" and a Source of "Success" or "Failed", and give it an id
 * from IdGenerator2. SendMessageImage uploads an image and its thumbnail, then passes both urls to
 * SendChat. Login stores objUserLogin, which SendMessageImage needs set, while the other readers
 * fall back to an empty name or id. IsConnected, IsRunningReconnect and CountReconnected link the
 * reconnect loop with StopReconnectWebsocketClient, and each method records a Step number so its
 * log line shows how far it got.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Net;


using Newtonsoft.Json.Converters;
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using static System.Net.WebRequestMethods;
using System.Web;
using Serilog;
using ChatManagerShared;
using ChatManagerShared.Models.WebsocketAgent;
using Helpers = ChatManagerShared.Helpers;

namespace ElmeMex;

public partial class Program
{
  /// <summary>
  /// Turns an incoming chat message (message.sent.forwarded.message) and optional listing and user
  /// data into a "Success" queue item and publishes it. msgId becomes the campaign id and AgentId
  /// goes into Detail.Note. No exception leaves the method: build errors are logged with their step
  /// and drop the item, and any other error is logged by the outer catch.
  /// </summary>
  public static async Task RabbitAccount(ReceiveFromMe? message, Account account, string AgentId = "0", long msgId = 0, bool dariCRM = false, UserResponse? objUser = null, PdtResponse? objProduct = null)
  {
    int Step = 0;
    try
    {
      Step = 4;
      Dictionary<string, object> queueArgs = new Dictionary<string, object>();
      // x-message-ttl is RabbitMQ's per-queue message lifetime in milliseconds, so the broker
      // drops items left unread longer than ChatM.RabbitExpired.
      queueArgs.Add("x-message-ttl", ChatM.RabbitExpired);
      // The agent is built from the static clientAgent and Account, not from the account
      // parameter. The queue name is Queue_Web, a hyphen and Rabbit_Domain: "inbox" and "d1" give
      // "inbox-d1". The publish at the end uses the same name.
      Helpers.RabbitMQAgent rabbitMQAgent = new Helpers.RabbitMQAgent(
                               clientAgent,
                               Account,
                               ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                               true,
                               false,
                               false,
                               queueArgs
                             );

      Step = 5;
      // model to RabbitMsg
      RabbitMsg queueItem = new RabbitMsg();
      Campaign Data = new Campaign();
      CampaignResult Detail = new CampaignResult();
      CampaignContact Contact = new CampaignContact();
      // A failure while filling the model is logged and nothing is published, so no half-filled
      // item reaches the queue.
      try
      {
        // queueItem
        Step = 6;
        Data.Id = msgId;
        Data.Name = null;
        Data.Desc = "";
        Data.Status = 0;
        Data.Start = DateTime.Now.ToUniversalTime();
        Data.End = DateTime.Now.ToUniversalTime();

        // All three publishers use channel id 1532. The bot and failed publishers spell the
        // channel name differently from this one.
        Data.ChannelId = 1532;
        Data.ChannelNm = "Olx.co.id";

        Data.AccountIds = "0";
        Data.ListIds = "0";

        Dictionary<string, object> dataProduk = new Dictionary<string, object>();

        // Product fields are copied only when a listing was passed and its title is non-empty.
        // objProduct.data must itself be non-null, or this check throws and the step-6 catch drops
        // the item.
        if (objProduct != null && !IsNullOrEmpty(objProduct.data.title))
        {
          PdtData dtPdt = objProduct.data;
          dataProduk.Add("id", dtPdt.id);
          dataProduk.Add("name", dtPdt.title);
          dataProduk.Add("description", dtPdt.description);
          dataProduk.Add("detail", dtPdt.parameters);
          dataProduk.Add("price", dtPdt.price);

          List<string> imagesProduct = new List<string>();
          // dtPdt.images must be non-null. Each image contributes only its url.
          foreach (PdtImage img in dtPdt.images)
          {
            imagesProduct.Add(img.url);
          }
          dataProduk.Add("images", imagesProduct);

          List<string> lokasi = new List<string>();
          // Only the first location is used, and its tree entries are joined in order, e.g.
          // ["Jakarta", "Selatan"] gives "Jakarta, Selatan". A listing with no location gives "".
          foreach (PdtTreeItem loc in objProduct.metadata.locations.FirstOrDefault()?.tree ?? new List<PdtTreeItem>())
          {
            lokasi.Add(loc.name);
          }
          dataProduk.Add("location", String.Join(", ", lokasi));
        }

        // With no usable listing the dictionary stays empty, and Tags becomes "{}".
        Data.Tags = Newtonsoft.Json.JsonConvert.SerializeObject(dataProduk);
        Data.Subject = "";
        Data.ShortLink = 0;
        Data.BodyType = 0;
        Data.Body = "";
        // BodyText holds the forwarded message's id, or "" when any link in that chain is null.
        Data.BodyText = message.sent?.forwarded?.message?.id ?? "";
        Data.BodyHtml = "";
        Data.Attachment = "[]";
        Data.DataExcel = null;
        Data.DataLookupBy = null;
        Data.ColumnExcel = "";

        Step = 7;
        // CampaignResult
        Detail.Id = 0;
        Detail.CampaignId = 0;
        Detail.ContactId = 0;
        // Subject carries the other user's first profile image url. It is "" when there is no user
        // or no image, and objUser.data.images must be non-null.
        Detail.Subject = objUser != null ? (objUser.data.images.Count > 0 ? objUser.data.images[0].url : "") : "";
        ReceiveFromMeMessage? msgContent = message?.sent?.forwarded?.message;
        // The first media type present wins: voice gives 2, then image 3, then location 9, and
        // anything else is text 1. A message with both an image url and a latitude gets 3. An
        // empty string counts as absent, the same as null.
        Detail.BodyType = !IsNullOrEmpty(msgContent?.voice?.url) ? 2 : (!IsNullOrEmpty(msgContent?.image?.url) ? 3 : (!IsNullOrEmpty(msgContent?.location?.lat) ? 9 : 1));
        if (Detail.BodyType == 1)
        {
          Detail.Body = msgContent?.body;
        }
        else if (Detail.BodyType == 2)
        {
          Dictionary<string, object> attachment = new Dictionary<string, object>();
          // Voice and image bodies share one JSON shape:
          // {"Filename":"<url>","OriginalName":"","FileSize":""}.
          attachment.Add("Filename", msgContent.voice.url);
          attachment.Add("OriginalName", "");
          attachment.Add("FileSize", "");
          Detail.Body = Newtonsoft.Json.JsonConvert.SerializeObject(attachment);
        }
        else if (Detail.BodyType == 3)
        {
          Dictionary<string, object> attachment = new Dictionary<string, object>();
          attachment.Add("Filename", msgContent.image.url);
          attachment.Add("OriginalName", "");
          attachment.Add("FileSize", "");
          Detail.Body = Newtonsoft.Json.JsonConvert.SerializeObject(attachment);
        }
        else if (Detail.BodyType == 9)
        {
          // For a location, the coordinates go to Data.BodyHtml as
          // {"lat":..,"lng":..,"file":null}, and Detail.Body stays unset.
          Dictionary<string, object> MsgLokasi = new Dictionary<string, object>();
          MsgLokasi.Add("lat", msgContent.location.lat);
          MsgLokasi.Add("lng", msgContent.location.lon);
          MsgLokasi.Add("file", null);
          Data.BodyHtml = Newtonsoft.Json.JsonConvert.SerializeObject(MsgLokasi);
        }
        Detail.Status = 1;
        Detail.Tags = "";
        Detail.IsRead = 0;
        Detail.ReadDate = null;
        Detail.Created = DateTime.Now.ToUniversalTime();
        Detail.Sent = null;
        Detail.Up = DateTime.Now.ToUniversalTime();
        Detail.ProcessBy = account.Id;
        Detail.Note = AgentId; // agentId

        Step = 8;
        // CampaignContact
        Contact.Id = 0;
        // The user name and the listing title are joined with brackets, so "Seller" and "Bike"
        // give "Seller[Bike]". Without a user the name is "", and without a listing it is just the
        // user name. ToName below follows the same rule.
        Contact.Name = objUser != null ? (objProduct != null ? objUser.data.name + "[" + objProduct.data.title + "]" : objUser.data.name) : "";
        Contact.Phone = null;
        Contact.Email = null;
        Contact.ExtId = null;
        Contact.Username = null;
        Contact.AccesHash = null;

        Step = 9;
        queueItem.Id = IdGenerator2.NextId(); // tanpa ini jadi LPUSH2 karena id nya 0
        queueItem.TenantId = ChatM.CurrentUser.TenantId;
        queueItem.Secret = ChatM.CurrentUser.Secret;
        queueItem.Cmd = "Account";
        queueItem.Source = "Success";
        // Each id keeps the part of the address before the first underscore and, when a listing is
        // present, appends the listing id: from "123_x@host" and listing 456 give "123_456". With
        // a listing, msgContent must be non-null at this point.
        queueItem.SenderId = objProduct != null ? msgContent.from.Split("_")[0] + "_" + objProduct.data.id : msgContent?.from.Split("_")[0];
        // SenderName is the logged-in user's name that Login stores, or "" before login.
        queueItem.SenderName = objUserLogin != null ? objUserLogin.name : "";
        queueItem.ToId = objProduct != null ? msgContent?.to.Split("_")[0] + "_" + objProduct.data.id : msgContent?.to.Split("_")[0];
        queueItem.ToName = objUser != null ? (objProduct != null ? objUser.data.name + "[" + objProduct.data.title + "]" : objUser.data.name) : "";
        queueItem.Data = Data;
        queueItem.Detail = Detail;
        queueItem.Created = DateTime.Now.ToUniversalTime();
        queueItem.Contact = Contact;
      }
      catch (Exception ex)
      {
        // This is logged with the current step so the failing section can be found.
        Log.Error($"RabbitAccount step {Step}: {ex.Message}");
        return;
      }
      // Step 99 marks the publish, so a logged step of 99 means the model was built but sending it
      // failed.
      Step = 99;

      // The payload is the whole RabbitMsg serialized by Newtonsoft with default settings.
      rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Newtonsoft.Json.JsonConvert.SerializeObject(queueItem));
    }
    catch (Exception ex)
    {
      // Of all the publishers' catches, only this one also writes to the console.
      Console.WriteLine($"RabbitAccount step {Step}: {ex.Message}");
      Log.Error($"RabbitAccount step {Step}: {ex.Message}");
    }
  }

  /// <summary>
  /// Publishes a bot reply to `to` as a "Success" queue item. With TipeMsg "image", msg is wrapped
  /// as an attachment file name; otherwise msg goes into the body as it is. The result is a new
  /// empty RsApi in every case, whether or not anything was published.
  /// </summary>
  public static async Task<RsApi<List<BotResponse>>> RabbitAccountBOT(string to, dynamic msg, Account account, string TipeMsg = "text", string urlFile = "https://id.chatapp.example/Inbox/img/product-not-found.png")
  {
    int Step = 0;
    try
    {
      Step = 4;
      Dictionary<string, object> queueArgs = new Dictionary<string, object>();
      queueArgs.Add("x-message-ttl", ChatM.RabbitExpired);
      Helpers.RabbitMQAgent rabbitMQAgent = new Helpers.RabbitMQAgent(
                              clientAgent,
                              Account,
                              ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                              true,
                              false,
                              false,
                              queueArgs
                            );

      Step = 5;
      // model to RabbitMsg
      RabbitMsg queueItem = new RabbitMsg();
      Campaign Data = new Campaign();
      CampaignResult Detail = new CampaignResult();
      CampaignContact Contact = new CampaignContact();

      bool LolosTryCatch = true;
      try
      {
        // queueItem
        Step = 6;
        Data.Id = 0;
        Data.Name = null;
        Data.Desc = null;
        Data.Status = 0;
        Data.Start = DateTime.Now.ToUniversalTime();
        Data.End = DateTime.Now.ToUniversalTime();

        Data.ChannelId = 1532;
        Data.ChannelNm = "OlxCoId";

        Data.AccountIds = "0";
        Data.ListIds = "0";
        Data.Tags = "";
        Data.Subject = "";
        Data.ShortLink = 0;
        Data.BodyType = 0;
        Data.Body = "";
        // BodyText is a fresh random 10-character string from RandomGenerator, with "" used if it
        // returns null.
        Data.BodyText = new RandomGenerator().RandomString(10, false) ?? "";
        Data.BodyHtml = "";
        Data.Attachment = "[]";
        Data.DataExcel = null;
        Data.DataLookupBy = null;
        Data.ColumnExcel = "";


        Step = 7;
        // CampaignResult
        Detail.Id = 0;
        Detail.CampaignId = 0;
        Detail.ContactId = 0;
        Detail.Subject = "";
        // Any TipeMsg other than "image" is treated as text, including other media names.
        Detail.BodyType = TipeMsg == "image" ? 3 : 1;
        if (Detail.BodyType == 1)
        {
          // msg is dynamic, so the assignment to Body is bound at run time. A value that cannot
          // convert throws, and the catch below handles it as a build failure.
          Detail.Body = msg;
        }
        else if (Detail.BodyType == 3)
        {
          Dictionary<string, object> attachment = new Dictionary<string, object>();
          // For images, msg is taken as the file reference and placed in Filename.
          attachment.Add("Filename", msg);
          attachment.Add("OriginalName", "");
          attachment.Add("FileSize", "");
          Detail.Body = Newtonsoft.Json.JsonConvert.SerializeObject(attachment);
        }
        Detail.Status = 1;
        Detail.Tags = "";
        Detail.IsRead = 0;
        Detail.ReadDate = null;
        Detail.Created = DateTime.Now.ToUniversalTime();
        Detail.Sent = null;
        Detail.Up = DateTime.Now.ToUniversalTime();
        Detail.ProcessBy = account.Id;
        Detail.Note = "0"; // agentId

        Step = 8;
        // CampaignContact
        Contact.Id = 0;
        Contact.Name = null;
        Contact.Phone = null;
        Contact.Email = null;
        Contact.ExtId = null;
        Contact.Username = null;
        Contact.AccesHash = null;

        Step = 9;
        queueItem.Id = IdGenerator2.NextId(); // tanpa ini jadi LPUSH2 karena id nya 0
        queueItem.TenantId = ChatM.CurrentUser.TenantId;
        queueItem.Secret = ChatM.CurrentUser.Secret;
        queueItem.Cmd = "Account";
        queueItem.Source = "Success";
        queueItem.SenderName = null; // Note: diisi pas ada bot handover aja
        queueItem.ToId = to;
        queueItem.CvrId = null; // Note: diisi pas ada bot handover aja
        queueItem.ToName = null; // Note: diisi pas ada bot handover aja
        queueItem.Data = Data;
        queueItem.Detail = Detail;
        queueItem.Contact = Contact;
        queueItem.Created = DateTime.Now.ToUniversalTime();
      }
      catch (Exception ex)
      {
        // Clearing the flag skips the publish below, while the method still reaches its final
        // return.
        LolosTryCatch = false;
        Log.Error($"RabbitAccountCRM step {Step}: {ex.Message}");
      }
      Step = 99;
      // As in the other publishers, nothing is published when building the model failed.
      if(LolosTryCatch)
        rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Newtonsoft.Json.JsonConvert.SerializeObject(queueItem));
    }
    catch (Exception ex)
    {
      Log.Error($"RabbitAccountBOT step {Step}: {ex.Message}");
    }
    return new RsApi<List<BotResponse>>();
  }

  /// <summary>
  /// Queues a "Failed" item for a message that could not be delivered. errorMsg goes into
  /// Detail.Subject, the raw message into Detail.Body, campaignId into Data.Id, cvrId into CvrId
  /// and msgId into Contact.ExtId. Unlike the other publishers, an image body here is not wrapped
  /// in attachment JSON.
  /// </summary>
  public static async Task RabbitAccountFailed(string to, string cvrId, string message, long accountId, bool tipeText, long campaignId, string errorMsg, string? msgId = null)
  {
    int Step = 0;
    try
    {
      Step = 1;
      // The connection and channel are opened on the first call and kept in ChatM._connection and
      // ChatM._channel for the later ones.
      global::RabbitMQ.Client.ConnectionFactory factory = new global::RabbitMQ.Client.ConnectionFactory()
      {
        HostName = ChatM.Cfg.Rabbit_HostName,
        Port = ChatM.Rabbit_Port,
        UserName = ChatM.Rabbit_UserName,
        Password = ChatM.Rabbit_Password,
        VirtualHost = "/",  // dev = /development,  prod = /
        AutomaticRecoveryEnabled = true
      };
      Step = 2;
      // ??= only connects when the field is null. A connection that exists but has dropped is
      // kept, and AutomaticRecoveryEnabled lets the client library restore it.
      ChatM._connection ??= factory.CreateConnection();
      Step = 3;
      ChatM._channel ??= ChatM._connection.CreateModel();
      Step = 4;
      Dictionary<string, object> queueArgs = new Dictionary<string, object>();
      queueArgs.Add("x-message-ttl", ChatM.RabbitExpired);
      Helpers.RabbitMQAgent rabbitMQAgent = new Helpers.RabbitMQAgent(
                              clientAgent,
                              Account,
                              ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                              true,
                              false,
                              false,
                              queueArgs
                            );

      Step = 5;
      // model to RabbitMsg
      RabbitMsg queueItem = new RabbitMsg();
      Campaign Data = new Campaign();
      CampaignResult Detail = new CampaignResult();
      CampaignContact Contact = new CampaignContact();
      try
      {
        // queueItem
        Step = 6;
        Data.Id = campaignId;
        Data.Name = null;
        Data.Desc = "";
        Data.Status = 0;
        Data.Start = DateTime.Now.ToUniversalTime();
        Data.End = DateTime.Now.ToUniversalTime();

        Data.ChannelId = 1532;
        Data.ChannelNm = "OlxCoId";

        Data.AccountIds = "0";
        Data.ListIds = "0";
        Data.Tags = "";
        Data.Subject = "";
        Data.ShortLink = 0;
        Data.BodyType = 0;
        Data.Body = "";
        Data.BodyText = "";
        Data.BodyHtml = "";
        Data.Attachment = "[]";
        Data.DataExcel = null;
        Data.DataLookupBy = null;
        Data.ColumnExcel = "";

        Step = 7;
        // CampaignResult
        Detail.Id = 0;
        Detail.CampaignId = 0;
        Detail.ContactId = 0;
        Detail.Subject = errorMsg;
        // tipeText true gives 1 (text) and false gives 3 (image). Body below is stored unchanged
        // either way.
        Detail.BodyType = tipeText ? 1 : 3;
        Detail.Body = message;
        Detail.Status = 1;
        Detail.Tags = "";
        Detail.IsRead = 0;
        Detail.ReadDate = null;
        Detail.Created = DateTime.Now.ToUniversalTime();
        Detail.Sent = null;
        Detail.Up = DateTime.Now.ToUniversalTime();
        // ProcessBy takes the accountId argument rather than the static Account.
        Detail.ProcessBy = accountId;
        Detail.Note = null; // agentId

        Step = 8;
        // CampaignContact
        Contact.Id = 0;
        Contact.Name = null;
        Contact.Phone = null;
        Contact.Email = null;
        // ExtId carries msgId, and is null when the caller gave none.
        Contact.ExtId = msgId;
        Contact.Username = null;
        Contact.AccesHash = null;

        Step = 9;
        queueItem.Id = IdGenerator2.NextId(); // tanpa ini jadi LPUSH2 karena id nya 0
        queueItem.TenantId = ChatM.CurrentUser.TenantId;
        queueItem.Secret = ChatM.CurrentUser.Secret;
        queueItem.Cmd = "Account";
        queueItem.Source = "Failed";
        queueItem.SenderId = null; // Note: diisi pas ada bot handover aja
        queueItem.SenderName = "";
        queueItem.ToId = to;
        queueItem.CvrId = cvrId;
        queueItem.ToName = null; // Note: diisi pas ada bot handover aja
        queueItem.Data = Data;
        queueItem.Detail = Detail;
        queueItem.Created = DateTime.Now.ToUniversalTime();
        queueItem.Contact = Contact;
      }
      catch (Exception ex)
      {
        Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}");
        return;
      }
      Step = 99;
      rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Newtonsoft.Json.JsonConvert.SerializeObject(queueItem));
    }
    catch (Exception ex)
    {
      Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}");
    }
  }

  /// <summary>
  /// Sends an image to To ("{userId}_{itemId}"): the image and a PNG thumbnail of it go up to the
  /// marketplace's image service first, then the chat message carries both urls. A campaign send
  /// is reported and queued as SendMessageAudio does it.
  /// </summary>
  public static async Task<object> SendMessageImage(HttpResponseMessage resultFile, HttpClientHandler clientHandler, string To, string UrlImage, string Msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdPesanOlx = null)
  {
    int Step = 0;
    SendImage Hasil = null;
    try
    {
      Step = 1;
      // A new HttpClient is created on the given handler for each call, and the request-id header
      // goes on both uploads.
      HttpClient httpClient = new HttpClient(clientHandler);
      httpClient.DefaultRequestHeaders.Add("X-Chat-Request-Id", "YOUR_CHAT_REQUEST_ID");
      // resultFile is a response the caller has already fetched. Its bytes are uploaded and are
      // also decoded for the thumbnail.
      byte[] byteArrayFile = await resultFile.Content.ReadAsByteArrayAsync();
      // The file name is the last segment of the url path, without the query:
      // ".../img/photo.jpg?v=2" gives "photo.jpg". A relative UrlImage makes the Uri constructor
      // throw, which leads to the catch and its failure report.
      string fileName = Path.GetFileName(new Uri(UrlImage).AbsolutePath);

      Step = 2;
      // The chat shows the thumbnail until the image is opened: at most 200 px on a side.
      using Image image = Image.Load(byteArrayFile);
      // ResizeMode.Max keeps the aspect ratio inside the box, so an 800 by 600 image becomes 200
      // by 150. Bytes that are not an image make Image.Load throw.
      image.Mutate(x => x.Resize(new ResizeOptions() { Mode = ResizeMode.Max, Size = new Size(200, 200) }));
      using MemoryStream thumb = new MemoryStream();
      // The thumbnail is always PNG, whatever the source format.
      image.Save(thumb, new PngEncoder());

      Step = 3;
      string urlUploadFile = OlxAddress("https://xchat.olx.co.id/service/image");
      // The original keeps the fetched response's media type and falls back to "image/jpeg" when
      // the response has none. The thumbnail's name is "thumb_" plus the file name with a .png
      // extension, for example "thumb_photo.png".
      var resultUpload = await httpClient.PostAsync(urlUploadFile, ImageForm(byteArrayFile, fileName, resultFile.Content.Headers.ContentType?.MediaType ?? "image/jpeg"));
      var resultThumb = await httpClient.PostAsync(urlUploadFile, ImageForm(thumb.ToArray(), "thumb_" + Path.ChangeExtension(fileName, ".png"), "image/png"));

      Step = 4;
      // Both uploads must succeed. If either fails, neither url is used and the send counts as
      // failed.
      if (resultUpload.IsSuccessStatusCode && resultThumb.IsSuccessStatusCode)
      {
        // Each upload response is read as dynamic JSON, and only its url property is used.
        dynamic rsUpload = JsonConvert.DeserializeObject<dynamic>(await resultUpload.Content.ReadAsStringAsync());
        dynamic rsThumb = JsonConvert.DeserializeObject<dynamic>(await resultThumb.Content.ReadAsStringAsync());

        Step = 5;
        // from uses the logged-in user's id, so objUserLogin must already be set or this step
        // throws. to keeps only the part of To before the first underscore, so "123_456" addresses
        // user 123. id reuses IdPesanOlx when given, and otherwise is a new GUID.
        SendImage SendImage = new SendImage()
        {
          from = objUserLogin.id + "_olxid@olxid",
          to = To.Split("_")[0] + "_olxid@olxid",
          type = "chat",
          id = IdPesanOlx ?? Guid.NewGuid().ToString(),
          body = @"Gambar baru diterima. Perbarui aplikasi untuk melihatnya!",
          image = new SendImageImage()
          {
            url = rsUpload.url,
            thumb = rsThumb.url
          }
        };

        Step = 6;
        XNamespace xmppTypeNamespace = "urn:xmpp:type";
        // The url and thumb travel as attributes of an image element in the urn:xmpp:type
        // namespace, added to the chat stanza next to the plain text body.
        XElement imageElement = new XElement(xmppTypeNamespace + "image",
            new XAttribute("xmlns", xmppTypeNamespace),
            new XAttribute("url", SendImage.image.url),
            new XAttribute("thumb", SendImage.image.thumb));
        // The same two urls are also passed to SendChat separately, as sentImage.
        ReceiveFromMeImage sentImage = new ReceiveFromMeImage() { url = SendImage.image.url, thumb = SendImage.image.thumb };
        // Hasil is set only when SendChat returns true, so a null result means the image was not
        // sent.
        if (await SendChat(To, SendImage.from, SendImage.to, SendImage.type, SendImage.id, SendImage.body, imageElement, sentImage, Msg, CampaignId, CampaignResultId, SenderAccountId))
          Hasil = SendImage;
      }
      else
      {
        //Update Blast
        if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
        {
          // A failure is reported only when all three campaign ids are above zero. Direct sends
          // with the default ids are only logged.
          await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Failed", "Sending message is failed");
        }
        Log.Error($"SendMessageImage step {Step}: Code {resultUpload.StatusCode}/{resultThumb.StatusCode}");
      }
    }
    catch (Exception ex)
    {
      // The same report is made when any step throws, including decoding, resizing and uploading.
      if (CampaignId > 0 && SenderAccountId > 0 && CampaignResultId > 0)
        await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, SenderAccountId, "Failed", "Sending message is failed");
      Log.Error($"SendMessageImage step {Step}: {ex.Message}");
    }
    return Hasil;
  }

  /// <summary>The image service reads the file from the "image" form field.</summary>
  static MultipartFormDataContent ImageForm(byte[] bytes, string fileName, string contentType)
  {
    var fileContent = new ByteArrayContent(bytes);
    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
    // The single part is named "image" and carries fileName as its Content-Disposition filename.
    return new MultipartFormDataContent() { { fileContent, "image", fileName } };
  }

  // methods
  static string GetDirectoryPath(string initialPath, string targetDirectoryName)
  {
    // Walks up from initialPath itself through its parents, comparing names exactly and
    // case-sensitively: "/srv/app/bin/Debug" with "app" gives "/srv/app/" with a trailing
    // separator. If no name matches up to the root, the result is null. Only the path string is
    // examined, so the directories need not exist.
    DirectoryInfo currentInfo = new DirectoryInfo(initialPath);

    while (currentInfo != null && currentInfo.Name != targetDirectoryName)
    {
      currentInfo = currentInfo.Parent;
    }

    if (currentInfo != null && currentInfo.Name == targetDirectoryName)
    {
      // Found the directory with the desired name
      return currentInfo.FullName + Path.DirectorySeparatorChar;
    }
    else
    {
      return null;
    }
  }

  /// <summary>
  /// Resets the counter and the running flag, then cancels the shared token source, so a running
  /// ReconnectWebsocketClient wakes from its delay and exits. Any exception from Cancel, such as on
  /// a disposed source, is ignored.
  /// </summary>
  public static void StopReconnectWebsocketClient()
  {
    try
    {
      CountReconnected = 0;
      IsRunningReconnect = false;
      cancellationTokenSourceReconnect.Cancel();
    }
    catch (Exception)
    {
    }
  }
  /// <summary>
  /// Loops until IsConnected becomes true. It restarts the websocket through Start whenever the
  /// client is not running, and between passes it waits for a delay that grows by TimeReconnected
  /// seconds each pass. A second call while a loop is running returns at once because of
  /// IsRunningReconnect.
  /// </summary>
  public static async Task ReconnectWebsocketClient(CancellationToken cancellationToken)
  {
    int Step = 0;
    try
    {
      if (!IsRunningReconnect)
      {
        Step = 1;
        IsRunningReconnect = true;
        while (!IsConnected)
        {
          // The counter wraps after MaxReconnected. With TimeReconnected 5 and MaxReconnected 3,
          // the waits are 5, 10, 15, 20 and then 5 again: the count reaches 4, which is over 3, so
          // it is reset to 0 and incremented back to 1.
          if (CountReconnected > MaxReconnected)
          {
            CountReconnected = 0;
          }
          CountReconnected++;
          var timeReconnect = TimeReconnected * CountReconnected;

          // for check connection
          Step = 2;
          if (!IsConnected)
          {
            try
            {
              // If the client still reports running while IsConnected is false, the flag is only
              // written false again and the loop waits for the next pass.
              if (!client.IsRunning)
              {
                Log.Warning("Trying Reconnect Websocket..., Reconnect again in {0} seconds", timeReconnect);
                await Start();
              }
              else
              {
                IsConnected = false;
              }
            }
            catch (Exception ex)
            {
              // A failed Start is logged and the loop goes on, so one failed attempt does not end
              // the retries.
              Log.Error("ReconnectWebsocketClient Step = {0}, {1}", Step, ex.Message);
            }
          }
          Step = 3;
          // Cancelling the token ends this wait with OperationCanceledException, which is handled
          // below.
          await Task.Delay(TimeSpan.FromSeconds(timeReconnect), cancellationToken);
        }
      }
    }
    catch (OperationCanceledException ex)
    {
      // Cancellation resets the counter and the flag, so the next call can start a fresh loop.
      CountReconnected = 0;
      IsRunningReconnect = false;
    }
    catch (Exception ex)
    {
      Log.Error("ReconnectWebsocketClient Step = {0}, {1}", Step, ex.Message);
    }
  }
  /// <summary>
  /// Runs once per expiry. The first call sets IsExpired, then sends a SessionExpired message with
  /// the account to the agent channel every five minutes until IsExpired becomes false. Calls made
  /// in the meantime return at once.
  /// </summary>
  public static async Task SendSessionExpired()
  {
    if (!IsExpired)
    {
      IsExpired = true;
      while (IsExpired)
      {
        Log.Warning("Session Expired");

        MessageAgent expiredMsg = new MessageAgent()
        {
          accountId = Account.Id,
          cmd = "SessionExpired",
          data = new Dictionary<string, object>() { { "Account", JsonConvert.SerializeObject(Account) } }
        };
        // data holds the account as a JSON string, so the receiver gets it as a string nested
        // inside the message JSON.
        clientAgent.Send(JsonConvert.SerializeObject(expiredMsg));
        await Task.Delay(TimeSpan.FromMinutes(5));
      }
    }
  }

  /// <summary>
  /// Behaves like string.IsNullOrEmpty, so whitespace such as " " counts as non-empty.
  /// </summary>
  public static bool IsNullOrEmpty(string str)
  {
    if (str == null || str == "")
      return true;
    return false;
  }

  /// <summary>
  /// Declared async void but contains no await, so it runs to the end synchronously. Callers cannot
  /// await it or see its errors, which are only logged here. Anything that reads objUserLogin
  /// depends on this having run.
  /// </summary>
  private static async void Login(IWebsocketClient client)
  {
    int Step = 0;
    try
    {
      Step = 1;
      // The user value is URL-decoded and every "j:" is removed before it is parsed as JSON. For
      // example, "j%3A%7B%22id%22%3A1%7D" becomes {"id":1}.
      string strUser = HttpUtility.UrlDecode(OlxSession.user).Replace("j:", "");
      objUserLogin = JsonConvert.DeserializeObject<OlxCoIdUser>(strUser);
      string userId = objUserLogin.id.ToString();
      // This is the SASL PLAIN layout: an empty authorization identity, a NUL, the user id with
      // its fixed suffix as the user name, a NUL, then the session's ct value. It is
      // base64-encoded below.
      string token = "\0" + userId + "_olxid\0" + OlxSession.ct;

      OlxCoIdLogin OlxCoIdLogin = new OlxCoIdLogin()
      {
        mechanism = "PLAIN",
        text = Convert.ToBase64String(Encoding.UTF8.GetBytes(token))
      };

      Step = 3;
      // Create a namespace for the XML element
      XNamespace xmlns = "urn:ietf:params:xml:ns:xmpp-sasl";

      // Create an XML element (root element <auth>)
      XElement authElement = new XElement(xmlns + "auth",
          new XAttribute("mechanism", OlxCoIdLogin.mechanism),
          OlxCoIdLogin.text);

      Step = 4;
      // The auth element has no child elements, so its default ToString output is a single line.
      client.Send(authElement.ToString());
    }
    catch (Exception ex)
    {
      Log.Error($"Login Step {Step} Error -> {ex.Message}");
    }
  }
  /// <summary>
  /// Every 39 seconds while the client runs, sends a stream-management acknowledgement request, an
  /// XMPP ping iq with the fixed id "c2s1", and a second acknowledgement request. Cancelling the
  /// token stops it quietly, and other errors are logged with step 1.
  /// </summary>
  private static async Task StartSendingPing(IWebsocketClient client, CancellationToken cancellationToken)
  {
    int Step = 0;
    try
    {
      Step = 1;
      while (client.IsRunning)
      {
        // Send a message to the server
        client.Send("<r xmlns=\"urn:xmpp:sm:3\"/>");
        client.Send("<iq xmlns=\"jabber:client\" id=\"c2s1\" type=\"get\"><ping xmlns=\"urn:xmpp:ping\"/></iq>");
        client.Send("<r xmlns=\"urn:xmpp:sm:3\"/>");
        // The IsRunning condition is checked again only after the delay, so unless the token is
        // cancelled, a stopped client is noticed within 39 seconds.
        await Task.Delay(TimeSpan.FromSeconds(39), cancellationToken);
      }
    }

    catch (OperationCanceledException ex)
    {
    }
    catch (Exception ex)
    {
      Log.Error($"StartSendingPing step {Step}: {ex.Message}");
    }
  }

  /// <summary>
  /// Sends the stream-opening element for websocket XMPP framing. The model is serialized to JSON,
  /// parsed to a JObject, then converted by Newtonsoft into an XML document whose root is named
  /// "open". Whether its properties become attributes or child elements depends on how the model
  /// serializes.
  /// </summary>
  private static async void Open(IWebsocketClient client)
  {
    int Step = 0;
    try
    {
      Step = 1;
      OlxCoIdLoginOpen OlxCoIdOpen = new OlxCoIdLoginOpen()
      {
        version = "1.0",
        lang = "en",
        to = "olxid",
        xmlns = "urn:ietf:params:xml:ns:xmpp-framing"
      };
      // Serialize to JSON
      string jsonData = JsonConvert.SerializeObject(OlxCoIdOpen);
      Step = 2;
      JObject jsonObject = JsonConvert.DeserializeObject<JObject>(jsonData);

      Step = 3;
      XmlDocument xmlDocument = JsonConvert.DeserializeXmlNode(jsonObject.ToString(), "open");

      Step = 4;
      // OuterXml is unindented, so the whole element goes out as one frame.
      client.Send(xmlDocument.OuterXml);
    }
    catch (Exception ex)
    {
      Log.Error($"Open step {Step}: {ex.Message}");
    }

  }
  /// <summary>
  /// Binds the session to a fixed resource name with a "set" iq that carries a random GUID id. The
  /// reply is not waited for here.
  /// </summary>
  private static async void JabberClientResourceInit(IWebsocketClient client)
  {
    int Step = 0;
    try
    {
      Step = 1;
      OlxCoIdJabberResource OlxCoIdJabberResource = new OlxCoIdJabberResource()
      {
        type = "set",
        id = Guid.NewGuid().ToString(),
        bind = new OlxCoIdJabberResourceBind()
        {
          resource = "pwaDesktop-1719797834695"
        }
      };
      Step = 2;
      XNamespace jabberClientXmlns = "jabber:client";
      XNamespace xmppBindXmlns = "urn:ietf:params:xml:ns:xmpp-bind";

      // Create the XML structure
      XElement iqElement = new XElement(jabberClientXmlns + "iq",
          new XAttribute("type", OlxCoIdJabberResource.type),
          new XAttribute("id", OlxCoIdJabberResource.id),
         new XElement(xmppBindXmlns + "bind",
          new XElement(xmppBindXmlns + "resource", OlxCoIdJabberResource.bind.resource)));

      // DisableFormatting keeps the nested bind and resource elements on one line.
      Step = 3;
      // Output the XML string
      client.Send(iqElement.ToString(SaveOptions.DisableFormatting));
    }
    catch (Exception ex)
    {
      Log.Error($"JabberClientResource step {Step}: {ex.Message}");
    }
  }
  /// <summary>
  /// Sends three iq requests in a row without waiting for replies: it enables message carbons,
  /// queries the jabber:iq:jwt namespace from the logged-in user's address, and fetches the block
  /// list. Before Login sets objUserLogin, the from address has an empty user id.
  /// </summary>
  private static async void JabberClientResource(IWebsocketClient client)
  {
    int Step = 0;
    try
    {
      Step = 1;
      client.Send("<iq xmlns=\"jabber:client\" type=\"set\" id=\"" + Guid.NewGuid().ToString() + "\"><enable xmlns=\"urn:xmpp:carbons:2\"/></iq>");
      client.Send($"<iq xmlns=\"jabber:client\" type=\"get\" from=\"{objUserLogin?.id}_olxid@olxid\" id=\"{Guid.NewGuid()}\"><query xmlns=\"jabber:iq:jwt\"/></iq>");
      client.Send("<iq xmlns=\"jabber:client\" type=\"get\" id=\"" + Guid.NewGuid().ToString() + "\"><blocklist xmlns=\"urn:xmpp:blocking\"/></iq>");
    }
    catch (Exception ex)
    {
      Log.Error($"JabberClientResource step {Step}: {ex.Message}");
    }
  }
}
