// Replaces the maker's CSC library Ascon.CSC.Grpc (C# part; the messages are in csc.proto): only the members FakeAgent calls.
using System.Text.Json;
using Proto;

namespace Ascon.CSC.Grpc;

// Result of a command, sent to the monitor serialized in COMMANDRESPONSE.Result
public class CommandResult
{
    public int Type { get; set; }
    public string Value { get; set; } = string.Empty;

    public CommandResult() { }

    public CommandResult(string value, int type)
    {
        Value = value;
        Type = type;
    }

    public CommandResult(Exception exception) : this(exception.Message, 1) { }

    public string Serialize() => JsonSerializer.Serialize(this);
}

public static class PIDExtensions
{
    // Reads a PID written as "address/id", e.g. "127.0.0.1:7180/$1/MonitorMessageDispatherM"
    public static bool TryParse(string value, out PID? pid)
    {
        pid = null;
        var slash = value.IndexOf('/');
        if (slash <= 0 || slash == value.Length - 1)
            return false;
        pid = PID.FromAddress(value[..slash], value[(slash + 1)..]);
        return true;
    }
}
