using System.Net;

namespace RemoteEnet.Core;

/// <summary>Welche Direktlink-Ziele der Client zulässt.</summary>
public static class DirectLinkPolicy
{
    public const int MaxStreams = 8;

    public static bool IsLinkLocal(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    public static bool IsAllowed(IPAddress ecu, int port, IPAddress? zgw, IPAddress? enet, bool icom, int active, out string? why)
    {
        why = enet == null ? "keine ENET-Adresse"
            : icom ? "ICOM-Modus: kein Direktlink"
            : !IsLinkLocal(ecu) ? $"{ecu} ist keine Link-Local-Adresse"
            : ecu.Equals(zgw) ? $"{ecu} ist das Gateway"
            : ecu.Equals(enet) ? $"{ecu} ist die ENET-Adresse"
            : port != 6801 && port != 22 ? $"Port {port} nicht erlaubt (nur 6801 HSFZ, 22 SSH)"
            : active >= MaxStreams ? $"bereits {active} Direktlinks aktiv"
            : null;
        return why == null;
    }
}
