namespace RemoteEnet.Core;

/// <summary>Kopfzeile, mit der ein Operator eine wartende ECU-Verbindung des HTTP-Rückkanals übernimmt.</summary>
public static class HttpJoinProtocol
{
    public static string Header(int id) => $"httpconn {id}";

    public static bool TryParseHeader(string line, out int id)
    {
        id = 0;
        var p = line.Split(' ');
        return p.Length == 2 && p[0] == "httpconn" && int.TryParse(p[1], out id);
    }
}
