/*
 * Pushes queue commands at a running agent and watches what the chat server receives, what reports
 * and items the agent writes back, and how it behaves when the chat goes down. Each test starts
 * its own agent for a distinct account number. Each then waits through Proc.Until on the shared
 * Stands helpers, because delivery happens asynchronously after the command is accepted. The Push
 * helper wraps a RabbitMsg as a JSON string inside data.message. XElementAssert then picks
 * attributes out of the stanza a buyer received.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ElmeMex.Tests;

/// <summary>Replies and campaign messages from the web queue go out on the chat.</summary>
[Collection("stand-ins")]
public class OutboxTests(Stands stands)
{
    /// <summary>What the web sends: a RabbitMsg as a JSON string in data.message.</summary>
    Task Push(long accountId, string toId, int bodyType, string body, long campaignId = 0, long resultId = 0, long sender = 0) =>
        stands.Command(accountId, "rabbitMQMsgQueues", new
        {
            message = JsonConvert.SerializeObject(new { ToId = toId, Data = new { }, Detail = new { BodyType = bodyType, Body = body, CampaignId = campaignId, Id = resultId, ProcessBy = sender } })
        });

    /// <summary>The broker's open connections: a Failed item opens one, and the later ones reuse it.</summary>
    static int BrokerConnections()
    {
        // The -q and --no-table-headers flags leave one pid per line, with no title rows.
        using var ctl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rabbitmqctl", "-q --no-table-headers list_connections pid") { RedirectStandardOutput = true });
        string output = ctl.StandardOutput.ReadToEnd();
        ctl.WaitForExit();
        // Counting the non-empty lines gives the number of open connections. For example, two pid
        // lines give 2.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Only Filename is filled in, and the other two fields are empty strings. Image and voice
    /// bodies carry this JSON as their Body text.
    /// </summary>
    static string File(string url) => JsonConvert.SerializeObject(new { Filename = url, OriginalName = "", FileSize = "" });

    async Task<string> ReceivedBy(string buyer, string contains)
    {
        string stanza = null;
        // The lambda assigns the first matching stanza as a side effect, so the stanza that
        // satisfied the wait is the one returned.
        await Proc.Until(() => (stanza = stands.Chat.Received(buyer).Result.FirstOrDefault(s => s.Contains(contains))) != null, 20, "a stanza at " + buyer);
        return stanza;
    }

    [Fact]
    public async Task CampaignText_ReachesBuyer_IsReportedSent_AndQueuedAsAccountItem()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(41), "1001", "ct-seller-1001");
        // The toId 4001_555 pairs buyer 4001 with item 555. Result id 70 is what the Sent report
        // must echo as campaignResultId.
        await Push(41, "4001_555", 1, "Promo akhir tahun", 7, 70, 41);

        string stanza = await ReceivedBy("4001", "Promo akhir tahun");
        Assert.Contains("from=\"1001_olxid@olxid/", stanza);
        Assert.Contains("itemId=\"555\"", stanza);
        await Proc.Until(() => stands.Reports().Any(r => (long)r["campaignResultId"] == 70 && (string)r["status"] == "Sent"), 20, "the report");
        await Proc.Until(() => stands.Items(41).Any(i => (string)i["Cmd"] == "Account" && (string)i["Detail"]["Body"] == "Promo akhir tahun" && (string)i["ToId"] == "4001_555"), 20, "the Account item");
    }

    [Fact]
    public async Task Image_IsUploadedWithThumbnail_AndSentAsImage()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(42), "1001", "ct-seller-1001");
        using var http = new HttpClient();
        using var picture = new Image<Rgb24>(400, 300);
        var png = new MemoryStream();
        picture.SaveAsPng(png);
        var form = new MultipartFormDataContent { { new ByteArrayContent(png.ToArray()), "image", "photo.png" } };
        string url = (string)JObject.Parse(await (await http.PostAsync($"{stands.Chat.Url}/service/image", form)).Content.ReadAsStringAsync())["url"];
        // Body type 3 is the image path, with the upload URL as Filename.
        await Push(42, "4002_555", 3, File(url));

        XElementAssert image = new(await ReceivedBy("4002", "<image"), "image");
        // The file behind the sent URL must be byte-for-byte the PNG that was uploaded.
        Assert.Equal(png.ToArray(), await http.GetByteArrayAsync(image["url"]));
        using Image thumb = Image.Load(await http.GetByteArrayAsync(image["thumb"]));
        // A 400×300 picture must yield a 200×150 thumbnail, which is both sides halved with the
        // aspect ratio kept.
        Assert.Equal((200, 150), (thumb.Width, thumb.Height));
    }

    [Fact]
    public async Task AudioFile_IsSentAsVoice()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(43), "1001", "ct-seller-1001");
        // Body type 2 with a .wav file must arrive as a voice element.
        await Push(43, "4003_555", 2, File($"{stands.Chat.Url}/files/sample.wav"));

        XElementAssert voice = new(await ReceivedBy("4003", "<voice"), "voice");
        Assert.EndsWith(".wav", voice["url"]);
    }

    [Fact]
    public async Task Sends_AreSpacedByTheSessionsInterval()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(44), "1001", "ct-seller-1001", 2, 2);
        await Push(44, "4004_555", 1, "satu");
        await Push(44, "4004_555", 1, "dua");

        await ReceivedBy("4004", "dua");
        // The threshold of 1.9 seconds leaves a small margin below a two-second spacing between
        // the two sends.
        Assert.True((stands.Chat.ReceivedAt("dua") - stands.Chat.ReceivedAt("satu")).TotalSeconds >= 1.9);
    }

    [Fact]
    public async Task WhileTheChatIsDown_ReplyComesBackFailed_ThenTheAgentLogsInAgain()
    {
        using var chat = new Chat();
        using Proc agent = await stands.ReadyAgent(Stands.Account(45), "1001", "ct-seller-1001", chat: chat);
        // Waiting for expired first ensures both pushes reach an agent whose chat is already down.
        chat.Stop();
        await Proc.Until(() => stands.Statuses(45).Contains("expired"), 20, "expired");
        // The connection count is taken before any Failed item exists, so the later check measures
        // only what the failures opened.
        int connections = BrokerConnections();
        await Push(45, "4005_555", 1, "tidak terkirim");
        await Push(45, "4005_555", 1, "juga tidak");
        await Proc.Until(() => stands.Items(45).Count(i => (string)i["Source"] == "Failed" && ((string)i["Detail"]["Body"]).Contains("tidak")) == 2, 30, "the Failed items");
        // Two Failed items must add exactly one broker connection, not two.
        Assert.Equal(connections + 1, BrokerConnections());

        await chat.Start();
        await Proc.Until(() => stands.Statuses(45).Last() == "ready", 60, "ready again");
    }
}

/// <summary>The attributes of one child element of a stanza.</summary>
public class XElementAssert(string stanza, string child)
{
    /// <summary>
    /// Single throws when the stanza has no child of that local name or has several of them. The
    /// namespace is ignored.
    /// </summary>
    readonly System.Xml.Linq.XElement element = System.Xml.Linq.XElement.Parse(stanza).Elements().Single(e => e.Name.LocalName == child);
    /// <summary>
    /// A missing attribute gives null, not an exception.
    /// </summary>
    public string this[string attribute] => (string)element.Attribute(attribute);
}
