using System.Net.Sockets;

namespace RemoteEnet.Core;

/// <summary>UDP-Discovery über das Relay: letzte DoIP-Antwort des ZGW und Socket-Einstellung.</summary>
public static class UdpDiscoveryRelay
{
    /// <summary>Letzte DoIP-Antwort als Hex; von der Host-App gesetzt, leer bis dahin.</summary>
    public static volatile string LastDoipHex = "";

    // SIO_UDP_CONNRESET: unter Windows beendet ein ICMP-Port-Unreachable sonst den nächsten Empfang.
    const int SioUdpConnReset = unchecked((int)0x9800000C);

    public static void DisableUdpConnReset(Socket s)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { s.IOControl(SioUdpConnReset, new byte[] { 0, 0, 0, 0 }, null); } catch { }
    }
}
