/*
 * Drives the agent's start and its manager commands and checks the results. The results show up in
 * the commands it records, its console output, its session file and its status list. Each test
 * uses its own account number, so records and statuses stay apart between tests.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElmeMex.Tests;

/// <summary>The start as the manager does it, the manager's commands, and the chat login.</summary>
[Collection("stand-ins")]
public class StartTests(Stands stands)
{
    [Fact]
    public async Task Start_GetsSettingsLogsInAndWritesTheSession()
    {
        using Proc agent = await stands.ReadyAgent(Stands.Account(21), "1001", "ct-seller-1001");

        // Init must be the first command recorded for the account.
        Assert.Equal("init", (string)stands.Record(21)[0]["cmd"]);
        Assert.Contains("Getting info done. Starting...", agent.Output);
        // The session file is named after the account id, which is 21 here.
        JObject session = JObject.Parse(File.ReadAllText(Path.Combine(stands.Dir, "sessions", "ChatOlxCoId-21.json")));
        Assert.Equal(21, (long)session["account"]["Id"]);
    }

    [Fact]
    public async Task Start_WithoutThreeArguments_OnlySaysSo()
    {
        // Only two arguments are passed, so the agent should print its complaint and exit instead
        // of starting.
        using var agent = new Proc("src", "ElmeMex", stands.Dir, new[] { "{}", "{}" });
        await Proc.Until(() => agent.HasExited, 30, "the agent to exit");
        Assert.Contains("Agent Olx don't have argument", agent.Output);
    }

    [Fact]
    public async Task WrongCt_ReportsExpired_AndUpdateSessionLogsInAgain()
    {
        JObject account = Stands.Account(22);
        using Proc agent = stands.Agent(account, "1001", "wrong-ct");
        await Proc.Until(() => stands.Record(22).Any(l => (string)l["cmd"] == "SessionExpired"), 60, "SessionExpired");
        // Expired must be the only status so far, so the wrong ct never reached ready.
        Assert.Equal(new[] { "expired" }, stands.Statuses(22));

        // The replacement session carries the correct ct that wrong-ct stood in for.
        string session = Newtonsoft.Json.JsonConvert.SerializeObject(new { account, data = "{\"ct\":\"ct-seller-1001\",\"user\":\"j%3A%7B%22id%22%3A%221001%22%7D\"}" });
        await stands.Command(22, "updateSession", new { session });
        await Proc.Until(() => stands.Statuses(22).Contains("ready"), 60, "ready after updateSession");
    }

    [Fact]
    public async Task Commands_ErrorAcknowledgementIsLogged_AndStopEndsTheChat()
    {
        JObject account = Stands.Account(23);
        using Proc agent = await stands.ReadyAgent(account, "1001", "ct-seller-1001");

        // An error acknowledgement is logged with the command name followed by errorMsg.
        await stands.Command(23, "rabbitMQBasicPublish", new { isError = true, errorMsg = "queue refused" });
        await Proc.Until(() => agent.Output.Contains("rabbitMQBasicPublish Error queue refused"), 20, "the logged error");

        await stands.Command(23, "stop", new { account = account.ToString() });
        await Proc.Until(() => agent.Output.Contains("Stop Account acc-23"), 20, "the stop");
        await stands.Chat.Inject("2002", "<message xmlns='jabber:client' to='1001_olxid@olxid' type='chat' id='s1'><body>after stop</body></message>");
        // A fixed wait is used because the test checks that something does not happen.
        await Task.Delay(3000);
        Assert.DoesNotContain(stands.Items(23), i => (string)i["Detail"]["Body"] == "after stop");
        // Stopping must end the chat without being reported as an expired session.
        Assert.DoesNotContain(stands.Record(23), l => (string)l["cmd"] == "SessionExpired");
    }
}
