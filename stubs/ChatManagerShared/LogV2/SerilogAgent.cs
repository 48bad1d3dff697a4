// Stand-in for the maker's shared library ChatManagerShared.LogV2: one Serilog logger per agent.
using Serilog;

namespace ChatManagerShared.LogV2;

public static class SerilogAgent
{
    /// <summary>Logs to the console and to logs/{channel}-{accountName}-{date}.log.</summary>
    public static ILogger Create(string channel, string accountName) =>
        new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine("logs", $"{channel}-{accountName}-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
}
