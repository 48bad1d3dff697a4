// Stand-in for the maker's shared library ChatManagerShared (not served anywhere): the settings the
// manager hands the agent, and the session and status shapes it exchanges with it.
using RabbitMQ.Client;
using Serilog;

namespace ChatManagerShared;

public class Config
{
    public string BaseUrl { get; set; }
    public string Rabbit_Domain { get; set; }
    public string Rabbit_HostName { get; set; }
}

public class UserInfo
{
    public long TenantId { get; set; }
    public string Secret { get; set; }
    public string Email { get; set; }
}

public class Account
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    public string Name { get; set; }
    public string Channel { get; set; }
    public int BotActive { get; set; }
    public string BotName { get; set; }
    public string BotEngine { get; set; }
    public string BotEndpoint { get; set; }
    public string BotChannel { get; set; }
    public string BotUsername { get; set; }
    public string BotPassword { get; set; }
    public string BotOptions { get; set; }
}

/// <summary>
/// The manager's "init" sets these by name through reflection on public static fields, so they
/// stay fields.
/// </summary>
public class ChatM
{
    public static Config Cfg;
    public static List<Account> Accounts;
    public static ApiSession ApiSession;
    public static UserInfo CurrentUser;
    public static string Queue_Web;
    public static int RabbitExpired;
    public static int Rabbit_Port = 5672;
    public static string Rabbit_UserName;
    public static string Rabbit_Password;
    public static string PathSessions = "";
    public static IConnection _connection;
    public static IModel _channel;

    public static ILogger GetSerilogsAgent(string channel, string accountName) => LogV2.SerilogAgent.Create(channel, accountName);

    public class ChatSessions
    {
        public Account account { get; set; }
        /// <summary>The platform's own session, as a JSON string.</summary>
        public string data { get; set; }
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }

    public class ObsalinAgent
    {
        public bool IsReady { get; set; }
        public bool IsExpired { get; set; }
    }
}

public class ApiSession
{
    public ApiSession(string baseUrl) { BaseUrl = baseUrl; }
    public string BaseUrl { get; set; }
    public bool SdhLogin { get; set; }
    public string Cookie { get; set; }
    public string csrfToken { get; set; }
    public string cvafName { get; set; }
    public string cvafValue { get; set; }
    public string cvanaName { get; set; }
    public string cvanaValue { get; set; }
    public List<System.Net.Cookie> ResponseCookie { get; set; }
}
