using Newtonsoft.Json.Linq;
using Xunit;

namespace ElmeMex.Tests;

/// <summary>Chat messages become inbox items on the web queue.</summary>
[Collection("stand-ins")]
public class InboxTests(Stands stands)
{
    static string Msg(string to, string id, string content, string itemId = "555") =>
        $"<message xmlns='jabber:client' to='{to}_olxid@olxid' type='chat' id='{id}'>{content}<extras xmlns='urn:xmpp:extras' itemId='{itemId}'/></message>";

    async Task<JObject> Item(long accountId, string messageId)
    {
        JObject item = null;
        // Assigning inside the lambda keeps the match found by the successful poll.
        await Proc.Until(() => (item = stands.Items(accountId).FirstOrDefault(i => (string)i["Data"]["BodyText"] == messageId)) != null, 20, "item " + messageId);
        return item;
    }

    [Fact]
    public async Task BuyersMessage_BecomesContactItem_WithBuyerAndListing()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(31), "1001", "ct-seller-1001");
        // Sent from buyer 2002 to seller 1001, so it arrives as an incoming message and gives a
        // Contact item.
        await stands.Chat.Inject("2002", Msg("1001", "c1", "<body>Masih ada?</body>"));

        JObject item = await Item(31, "c1");
        Assert.Equal("Contact", (string)item["Cmd"]);
        // Ids join the user id and the listing id with an underscore: 2002 and 555 give
        // "2002_555".
        Assert.Equal("2002_555", (string)item["SenderId"]);
        Assert.Equal("1001_555", (string)item["ToId"]);
        // The name is the buyer's name followed by the listing title in brackets.
        Assert.Equal("Budi Santoso[Honda Beat 2019]", (string)item["SenderName"]);
        Assert.Equal("Budi Santoso[Honda Beat 2019]", (string)item["Contact"]["Name"]);
        Assert.Equal(1, (int)item["Detail"]["BodyType"]);
        Assert.Equal("Masih ada?", (string)item["Detail"]["Body"]);
        // Tags is a JSON string inside the item and is parsed again.
        JObject tags = JObject.Parse((string)item["Data"]["Tags"]);
        Assert.Equal("Honda Beat 2019", (string)tags["name"]);
        Assert.Equal("Jakarta D.K.I., Jakarta Selatan, Kebayoran Baru", (string)tags["location"]);
    }

    [Fact]
    public async Task CarbonOfOwnMessage_BecomesAccountItem()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(32), "1001", "ct-seller-1001");
        // The seller's own message, injected as from user 1001 on another device, becomes an
        // Account item. In it the seller is the sender and the buyer is the recipient, with the
        // buyer's name in ToName.
        await stands.Chat.Inject("1001", Msg("2002", "a1", "<body>Masih, silakan</body>"));

        JObject item = await Item(32, "a1");
        Assert.Equal("Account", (string)item["Cmd"]);
        Assert.Equal("1001_555", (string)item["SenderId"]);
        Assert.Equal("2002_555", (string)item["ToId"]);
        Assert.Equal("Budi Santoso[Honda Beat 2019]", (string)item["ToName"]);
        Assert.Equal("Masih, silakan", (string)item["Detail"]["Body"]);
    }

    [Fact]
    public async Task BodyType_FollowsVoiceImageLocationTextOrder_AndMarkersAreNotQueued()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(33), "1001", "ct-seller-1001");
        const string voice = "<voice xmlns='urn:xmpp:type' url='http://x/v.ogg'/>", image = "<image xmlns='urn:xmpp:type' url='http://x/i.jpg' thumb='http://x/t.jpg'/>";
        const string location = "<location xmlns='urn:xmpp:type' lat='-6.2' lon='106.8'/>";
        // A displayed marker carries no body. The end of the test checks that it produced no item.
        await stands.Chat.Inject("2002", Msg("1001", "t-marker", "<displayed xmlns='urn:xmpp:chat-markers:0' id='x'/>"));
        // Each message holds a body plus two media types; the item shows which wins: voice over
        // image, and image over location.
        await stands.Chat.Inject("2002", Msg("1001", "t-voice", "<body>v</body>" + image + voice));
        await stands.Chat.Inject("2002", Msg("1001", "t-image", "<body>i</body>" + location + image));
        await stands.Chat.Inject("2002", Msg("1001", "t-location", "<body>l</body>" + location));

        JObject v = await Item(33, "t-voice"), i = await Item(33, "t-image"), l = await Item(33, "t-location");
        Assert.Equal(2, (int)v["Detail"]["BodyType"]);
        // For voice and image, Detail.Body is JSON whose Filename is the media url.
        Assert.Equal("http://x/v.ogg", (string)JObject.Parse((string)v["Detail"]["Body"])["Filename"]);
        Assert.Equal(3, (int)i["Detail"]["BodyType"]);
        Assert.Equal("http://x/i.jpg", (string)JObject.Parse((string)i["Detail"]["Body"])["Filename"]);
        // A location is BodyType 9, with its coordinates as JSON in Data.BodyHtml, where lon
        // appears as lng.
        Assert.Equal(9, (int)l["Detail"]["BodyType"]);
        Assert.Equal("106.8", (string)JObject.Parse((string)l["Data"]["BodyHtml"])["lng"]);
        // Checked only after the items of the three later messages were found.
        Assert.DoesNotContain(stands.Items(33), x => (string)x["Data"]["BodyText"] == "t-marker");
    }

    [Fact]
    public async Task ListingWithoutLocation_StillGivesWholeContactAndAccountItems()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(35), "1001", "ct-seller-1001");
        await stands.Chat.Inject("2002", Msg("1001", "n1", "<body>Sepeda masih ada?</body>", "556"));
        await stands.Chat.Inject("1001", Msg("2002", "n2", "<body>Masih</body>", "556"));

        JObject contact = await Item(35, "n1"), account = await Item(35, "n2");
        Assert.Equal(("Contact", "2002_556", "Sepeda masih ada?"), ((string)contact["Cmd"], (string)contact["SenderId"], (string)contact["Detail"]["Body"]));
        Assert.Equal(("Account", "2002_556", "Masih"), ((string)account["Cmd"], (string)account["ToId"], (string)account["Detail"]["Body"]));
        // For a listing without location, the location tag is an empty string rather than missing.
        Assert.Equal("", (string)JObject.Parse((string)contact["Data"]["Tags"])["location"]);
        // No published item may have Id 0.
        Assert.DoesNotContain(stands.Items(35), i => (long)i["Id"] == 0);
    }

    [Fact]
    public async Task UnknownListing_LeavesIdsAndNameWithoutIt()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(34), "1001", "ct-seller-1001");
        await stands.Chat.Inject("2002", Msg("1001", "u1", "<body>yang ini?</body>", "999"));

        JObject item = await Item(34, "u1");
        // For an unknown listing the ids stay bare user ids, the name has no title in brackets,
        // and Tags is an empty JSON object.
        Assert.Equal("2002", (string)item["SenderId"]);
        Assert.Equal("1001", (string)item["ToId"]);
        Assert.Equal("Budi Santoso", (string)item["SenderName"]);
        Assert.Equal("{}", (string)item["Data"]["Tags"]);
    }
}
