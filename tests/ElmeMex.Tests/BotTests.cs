using Newtonsoft.Json.Linq;
using Xunit;

namespace ElmeMex.Tests;

/// <summary>The bot answers buyers while the account has it on.</summary>
[Collection("stand-ins")]
public class BotTests(Stands stands)
{
    /// <summary>
    /// Sent as buyer 2002 to seller 3003 about listing 555, so replies are addressed to "2002_555".
    /// </summary>
    Task Ask(string id, string text) =>
        stands.Chat.Inject("2002", $"<message xmlns='jabber:client' to='3003_olxid@olxid' type='chat' id='{id}'><body>{text}</body><extras xmlns='urn:xmpp:extras' itemId='555'/></message>");

    /// <summary>
    /// Waiting for the Contact item shows the agent has handled the question, so the later check
    /// for no answer is not made too early.
    /// </summary>
    async Task ContactQueued(long accountId, string text) =>
        await Proc.Until(() => stands.Items(accountId).Any(i => (string)i["Cmd"] == "Contact" && (string)i["Detail"]["Body"] == text), 20, "the Contact item");

    /// <summary>
    /// Contains rather than equality, because the reply wraps the question in the bot's greeting.
    /// </summary>
    bool Answered(long accountId, string text) =>
        stands.Items(accountId).Any(i => (string)i["Cmd"] == "Account" && ((string)i["Detail"]["Body"]).Contains(text));

    [Fact]
    public async Task BotAnswer_ReachesBuyerAndQueue_UntilUpdateBotTurnsItOff()
    {
        JObject account = Stands.Account(51, botActive: 1);
        using Proc agent = await stands.ReadyAgent(account, "3003", "ct-seller-3003");
        await Ask("q1", "ada warna merah?");
        await Proc.Until(() => Answered(51, "ada warna merah?"), 20, "the bot item");
        Assert.Contains(await stands.Chat.Received("2002"), s => s.Contains("from=\"3003_olxid@olxid/") && s.Contains("Elmo: ") && s.Contains("ada warna merah?"));
        // Single also requires exactly one Account item: the question is no image url, so the bot
        // gives one text reply.
        Assert.Equal("2002_555", (string)stands.Items(51).Single(i => (string)i["Cmd"] == "Account")["ToId"]);

        // The same JObject is sent back, so the update carries the whole account with only
        // BotActive changed.
        account["BotActive"] = 0;
        await stands.Command(51, "updateBot", new { account = account.ToString() });
        await Proc.Until(() => agent.Output.Contains("Successfully deactivated bot"), 20, "the bot off");
        await Ask("q2", "kapan bisa lihat?");
        await ContactQueued(51, "kapan bisa lihat?");
        // Two seconds give a reply, if one were produced, time to reach the record before its
        // absence is asserted.
        await Task.Delay(2000);
        Assert.False(Answered(51, "kapan bisa lihat?"));
    }

    [Fact]
    public async Task UpdateAccount_ReplacesTheAccountThatDecidesOnTheBot()
    {
        JObject account = Stands.Account(52, botActive: 1);
        using Proc agent = await stands.ReadyAgent(account, "3003", "ct-seller-3003");
        account["BotActive"] = 0;
        await stands.Command(52, "updateAccount", new { account = account.ToString() });
        // updateAccount has no output line to wait on here, so a fixed pause lets the agent apply
        // it before the question arrives.
        await Task.Delay(1000);

        await Ask("q3", "nego?");
        await ContactQueued(52, "nego?");
        await Task.Delay(2000);
        Assert.False(Answered(52, "nego?"));
    }
}
