using System.Net;

namespace RemoteEnet.Core;

/// <summary>IP-Konfiguration einer Ethernet-ECU (DID 0x172A).</summary>
public sealed class EcuIpConfig
{
    public byte Ecu { get; set; }
    public IPAddress Ip { get; set; } = IPAddress.None;

    /// <summary>62 17 2A, Adressierungsmodus, 4 Byte IPv4 (Maske/Gateway können folgen); sonst null.</summary>
    public static EcuIpConfig? Parse(byte src, byte[] uds)
    {
        if (!Kwp2000.TryPositive(uds, Kwp2000.ReadDataByIdentifier, out var p) || p.Length < 7 || p[0] != 0x17 || p[1] != 0x2A) return null;
        return new EcuIpConfig { Ecu = src, Ip = new IPAddress(p.AsSpan(3, 4)) };
    }

    public override string ToString() => $"ECU 0x{Ecu:X2} {Ip}";
}
