using System.Net;

namespace RemoteEnet.Core;

/// <summary>Eine Textzeile je Richtung auf dem Steuerport des Clients: "direct ip port", Antwort "direct-ok" oder "direct-fail grund".</summary>
public static class DirectLinkProtocol
{
    public static string Header(IPAddress ecu, int port) => $"direct {ecu} {port}";

    public static string Ok() => "direct-ok";

    public static string Fail(string? why) => $"direct-fail {why}";

    public static bool TryParseHeader(string line, out IPAddress ecu, out int port)
    {
        ecu = IPAddress.None; port = 0;
        var p = line.Split(' ');
        if (p.Length != 3 || p[0] != "direct" || !IPAddress.TryParse(p[1], out var ip) || !int.TryParse(p[2], out port)) return false;
        ecu = ip;
        return true;
    }

    public static bool TryParseReply(string line, out string reason)
    {
        reason = "";
        if (line == Ok()) return true;
        reason = line.StartsWith("direct-fail") ? line["direct-fail".Length..].Trim() : $"unerwartete Antwort: {line}";
        return false;
    }
}
