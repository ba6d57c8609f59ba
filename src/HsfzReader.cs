using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core;

/// <summary>Fragt über das Gateway (HSFZ) die IP-Konfiguration (DID 0x172A) einer Ethernet-ECU ab.</summary>
public static class HsfzReader
{
    /// <summary>Diagnoseadressen der Ethernet-ECUs hinter dem ZGW: 0x60 KOMBI, 0x61 ATM/TCB, 0x63 HU.</summary>
    public static readonly byte[] EthernetEcus = { 0x60, 0x61, 0x63 };

    public static EcuIpConfig? ReadEcuIp(IPAddress zgw, byte ecu, byte tester, int port, int timeoutMs, Action<string>? log)
    {
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            if (!tcp.ConnectAsync(zgw, port).Wait(timeoutMs)) { log?.Invoke($"HSFZ {zgw}:{port}: Timeout"); return null; }
            var answer = DirectLinkTunnel.UdsAsync(tcp.GetStream(), tester, ecu, Kwp2000.ReadDid(0x172A), timeoutMs, CancellationToken.None)
                .GetAwaiter().GetResult();
            var cfg = answer == null ? null : EcuIpConfig.Parse(ecu, answer);
            log?.Invoke($"HSFZ ECU 0x{ecu:X2} 22 17 2A: {(answer == null ? "keine Antwort" : Convert.ToHexString(answer))}");
            return cfg;
        }
        catch (Exception e)
        {
            log?.Invoke($"HSFZ {zgw}:{port} ECU 0x{ecu:X2}: {e.GetBaseException().Message}");
            return null;
        }
    }
}
