// Stand-in for the maker's shared library ChatManagerShared: the bot engine that an account's Bot*
// settings name (Chatbot), its answers (BotResponse), and the bot inbox (AxInbox). The engine is a
// plain stand-in: it answers from the buyer's message itself.
using System.Threading.Channels;
using Serilog;

namespace ChatManagerShared;

public class BotResponse
{
    /// <summary>"text" or "image"; for an image, Message is its url.</summary>
    public string Type { get; set; }
    public string Message { get; set; }
}

public class Chatbot
{
    readonly string name, engine;

    public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
    {
        this.name = name;
        this.engine = engine;
    }

    public Task<RsApi<string>> BotInit() => Task.FromResult(
        string.IsNullOrEmpty(name) || string.IsNullOrEmpty(engine)
            ? new RsApi<string> { IsError = true, ErrMsg = "Bot settings are incomplete: a bot needs a name and an engine" }
            : new RsApi<string> { Output = $"Bot {name} ({engine}) ready" });

    /// <summary>Echoes the buyer's message as text; a message that is an image url also comes back as that image.</summary>
    public Task<RsApi<List<BotResponse>>> BotProcess(string senderId, string senderName, string message, string type)
    {
        var replies = new List<BotResponse> { new() { Type = "text", Message = $"{name}: Halo {senderName}, pesan Anda \"{message}\" sudah kami terima." } };
        if (Uri.TryCreate(message, UriKind.Absolute, out var uri) && new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" }.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()))
            replies.Add(new() { Type = "image", Message = message });
        return Task.FromResult(new RsApi<List<BotResponse>> { Output = replies });
    }
}

/// <summary>
/// Queues buyers' messages for the bot and works them one at a time: each answer is sent to the
/// buyer and then queued as a bot item.
/// </summary>
public class AxInbox
{
    readonly Account account;
    readonly Channel<(string senderId, string senderName, string message, string type)> queue = Channel.CreateUnbounded<(string, string, string, string)>();

    public Func<string, string, string, Task> sendMessage;
    public Func<string, object, Account, string, string, Task<RsApi<List<BotResponse>>>> rabbitAccountBOT;
    public Func<string, string, string, string, Task<RsApi<List<BotResponse>>>> botProcess;

    public AxInbox(Account account)
    {
        this.account = account;
        _ = Task.Run(Work);
    }

    public void AddMessage(string senderId, string senderName, string message, string type) => queue.Writer.TryWrite((senderId, senderName, message, type));

    async Task Work()
    {
        await foreach (var m in queue.Reader.ReadAllAsync())
        {
            try
            {
                if (botProcess == null) continue;
                var res = await botProcess(m.senderId, m.senderName, m.message, m.type);
                if (res.IsError)
                {
                    Log.Error("Bot error: {0}", res.ErrMsg);
                    continue;
                }
                foreach (var reply in res.Output ?? new List<BotResponse>())
                {
                    await sendMessage(m.senderId, reply.Message, reply.Type);
                    await rabbitAccountBOT(m.senderId, reply.Message, account, reply.Type, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("AxInbox: {0}", ex.Message);
            }
        }
    }
}
