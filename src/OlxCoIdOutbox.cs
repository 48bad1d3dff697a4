using System.Threading.Channels;
using ChatManagerShared;
using Serilog;

namespace ElmeMex;

/// <summary>
/// One message on its way to a buyer: Type is "text", "image" or "voice"; for a file, Body is its
/// url and Msg what is reported if it fails.
/// </summary>
public record OlxCoIdOutboxMessage(string To, string Type, string Body, string Msg, long CampaignId, long CampaignResultId, long SenderAccountId, string IdPesanOlx);

/// <summary>
/// Sends the account's outgoing messages one at a time, waiting a random IntervalMin..IntervalMax
/// seconds between two sends.
/// </summary>
public class OlxCoIdOutbox
{
    public Func<string, string, long, long, long, string, Task<object>> sendMessageText;
    public Func<HttpResponseMessage, HttpClientHandler, string, string, string, long, long, long, string, Task<object>> sendMessageImg;
    public Func<HttpResponseMessage, HttpClientHandler, string, string, string, long, long, long, string, Task<object>> sendMessageAudio;

    readonly Account account;
    readonly int intervalMin, intervalMax;
    readonly Channel<OlxCoIdOutboxMessage> queue = Channel.CreateUnbounded<OlxCoIdOutboxMessage>();

    public OlxCoIdOutbox(Account account, int intervalMin, int intervalMax)
    {
        this.account = account;
        this.intervalMin = intervalMin;
        this.intervalMax = intervalMax;
        _ = Task.Run(Work);
    }

    public void AddMessage(OlxCoIdOutboxMessage msg) => queue.Writer.TryWrite(msg);

    /// <summary>Downloads a file to send; the handler goes on to the upload, as SendMessageAudio takes it.</summary>
    public static async Task<(HttpResponseMessage, HttpClientHandler)> Download(string url)
    {
        var handler = new HttpClientHandler();
        var resultFile = await new HttpClient(handler).GetAsync(url);
        resultFile.EnsureSuccessStatusCode();
        return (resultFile, handler);
    }

    async Task Work()
    {
        await foreach (var m in queue.Reader.ReadAllAsync())
        {
            int Step = 0;
            try
            {
                Step = 1;
                if (m.Type == "text")
                {
                    await sendMessageText(m.To, m.Body, m.CampaignId, m.CampaignResultId, m.SenderAccountId, m.IdPesanOlx);
                }
                else
                {
                    Step = 2;
                    var (resultFile, handler) = await Download(m.Body);
                    Step = 3;
                    var send = m.Type == "voice" ? sendMessageAudio : sendMessageImg;
                    await send(resultFile, handler, m.To, m.Body, m.Msg, m.CampaignId, m.CampaignResultId, m.SenderAccountId, m.IdPesanOlx);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Outbox {account.Id} step {Step}: {ex.Message}");
            }
            await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(intervalMin, intervalMax + 1)));
        }
    }
}
