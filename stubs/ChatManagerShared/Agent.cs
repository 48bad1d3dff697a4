// Stand-in for the maker's shared library ChatManagerShared: the agent's link to the manager
// (MessageAgent, RabbitMQAgent) and the small services the agent calls.
using System.Security.Cryptography;
using System.Text;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Serilog;
using Websocket.Client;

namespace ChatManagerShared.Models.WebsocketAgent
{
    public class MessageAgent
    {
        public long accountId { get; set; }
        public string cmd { get; set; }
        public Dictionary<string, object> data { get; set; }
    }
}

namespace ChatManagerShared.Helpers
{
    /// <summary>
    /// Publishes through the manager: each BasicPublish goes over the agent link as a
    /// "rabbitMQBasicPublish" message carrying the queue declaration and the body, and the manager
    /// answers with isError/errorMsg.
    /// </summary>
    public class RabbitMQAgent
    {
        readonly WebsocketClient agentLink;
        readonly Account account;
        readonly string queue;
        readonly bool durable, exclusive, autoDelete;
        readonly IDictionary<string, object> arguments;

        public RabbitMQAgent(WebsocketClient agentLink, Account account, string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
        {
            this.agentLink = agentLink;
            this.account = account;
            this.queue = queue;
            this.durable = durable;
            this.exclusive = exclusive;
            this.autoDelete = autoDelete;
            this.arguments = arguments;
        }

        public void BasicPublish(string exchange, string routingKey, IBasicProperties properties, string body)
        {
            var msg = new MessageAgent
            {
                accountId = account.Id,
                cmd = "rabbitMQBasicPublish",
                data = new Dictionary<string, object>
                {
                    { "queue", queue }, { "durable", durable }, { "exclusive", exclusive }, { "autoDelete", autoDelete },
                    { "arguments", arguments }, { "exchange", exchange }, { "routingKey", routingKey }, { "body", body }
                }
            };
            agentLink.Send(JsonConvert.SerializeObject(msg));
        }
    }
}

namespace ChatManagerShared
{
    public static class IdGenerator2
    {
        static long last;

        /// <summary>Time-based, unique within the process, never zero and always increasing.</summary>
        public static long NextId()
        {
            long now = DateTime.UtcNow.Ticks, prev;
            do
            {
                prev = Interlocked.Read(ref last);
                if (now <= prev) now = prev + 1;
            } while (Interlocked.CompareExchange(ref last, now, prev) != prev);
            return now;
        }
    }

    public class RandomGenerator
    {
        public string RandomString(int size, bool lowerCase)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var s = new string(Enumerable.Range(0, size).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
            return lowerCase ? s.ToLowerInvariant() : s;
        }
    }

    public class RsApi<T>
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public T Output { get; set; }
    }

    /// <summary>Plain stand-in for the mail service: the notice it would mail goes to the log.</summary>
    public static class EmailHelper
    {
        public static void SendNotifSessionExpire(string email, UserInfo currentUser, Account account) =>
            Log.Warning("Mail to {Email} (tenant {TenantId}): Session expired - account {AccountId} {AccountName} must log in again", email, currentUser?.TenantId, account?.Id, account?.Name);
    }

    /// <summary>Calls to the manager's backend at ChatM.Cfg.BaseUrl, signed in with ChatM.ApiSession.</summary>
    public class Api
    {
        public async Task ReportBroadcastCampaign(long campaignId, long campaignResultId, long senderAccountId, string status, string message)
        {
            using var http = new HttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, ChatM.Cfg.BaseUrl.TrimEnd('/') + "/api/Campaign/ReportBroadcast")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { campaignId, campaignResultId, senderAccountId, status, message }), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(ChatM.ApiSession?.Cookie)) req.Headers.Add("Cookie", ChatM.ApiSession.Cookie);
            if (!string.IsNullOrEmpty(ChatM.ApiSession?.csrfToken)) req.Headers.Add("X-CSRF-TOKEN", ChatM.ApiSession.csrfToken);
            var res = await http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                Log.Error("ReportBroadcastCampaign {CampaignId}/{CampaignResultId}: {Code}", campaignId, campaignResultId, res.StatusCode);
        }
    }
}
