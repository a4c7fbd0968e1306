// Replaces the maker's CSC library Ascon.CSC.Common: only the members FakeAgent calls.
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Ascon.CSC.Common;

public static class CommonData
{
    // The agent's own Proto.Remote port
    public static int ProtoPort { get; set; }

    // This machine's address, as the collector last read it
    public static string IPAddress { get; set; } = string.Empty;

    public static void LogError(string source, Exception exception)
        => NLog.LogManager.GetLogger(source).Error(exception, $"{source}: {exception.Message}");
}

public static class NetworkFunctions
{
    public static string GetDomainName() => IPGlobalProperties.GetIPGlobalProperties().DomainName;

    public static string GetHostName()
    {
        var host = Dns.GetHostName();
        var domain = GetDomainName();
        return domain.Empty() || host.Contains('.') ? host : $"{host}.{domain}";
    }
}

public static class StringExtensions
{
    public static bool Yes(this string? value)
        => value?.Trim().ToLowerInvariant() is "yes" or "true" or "1" or "on";

    public static bool Empty(this string? value) => string.IsNullOrEmpty(value);

    public static Stream ToStream(this string value) => new MemoryStream(Encoding.UTF8.GetBytes(value));
}

public static class LoggerExtensions
{
    public static void LogInfo(this ILogger logger, string message) => logger.LogInformation("{Message}", message);
}
