/*
 * Finds a gateway by broadcasting one fixed UDP discovery datagram from a chosen local interface
 * and taking the first reply that arrives within the timeout. The reply's sender address, a VIN
 * read from it when present and the whole datagram as hex make up the ZgwInfo result; timeout or
 * caller cancellation yields null.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteEnet.Core;

/// <summary>DoIP Vehicle Identification an ENET (UDP/13400).</summary>
public static class DoIpDiscovery
{
    private static readonly byte[] Vir = { 2, 253, 0, 1, 0, 0, 0, 0 };

    public static async Task<ZgwInfo?> DiscoverAsync(IPAddress enetLocal, IPAddress broadcast, int port, int timeoutMs, CancellationToken ct)
    {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.EnableBroadcast = true;
        udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        UdpDiscoveryRelay.DisableUdpConnReset(udp);   // ICMP-Port-Unreachable darf den Socket nicht töten
        // Binding to the interface address with port 0 makes the broadcast leave through that
        // interface and the reply come back to this socket.
        udp.Bind(new IPEndPoint(enetLocal, 0));

        await udp.SendToAsync(Vir, SocketFlags.None, new IPEndPoint(broadcast, port), ct);

        var buffer = new byte[512];
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var rr = await udp.ReceiveFromAsync(buffer, SocketFlags.None, remote, cts.Token);
            var data = buffer.AsSpan(0, rr.ReceivedBytes).ToArray();
            return new ZgwInfo(((IPEndPoint)rr.RemoteEndPoint).Address, TryExtractVin(data), Convert.ToHexString(data));
        }
        catch (OperationCanceledException) { return null; }
    }

    private static string? TryExtractVin(byte[] data)
    {
        // Takes the 17 bytes after an 8-byte header; any character outside A–Z and 0–9 means no
        // VIN.
        if (data.Length < 8 + 17) return null;
        var s = System.Text.Encoding.ASCII.GetString(data, 8, 17);
        return s.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) ? s : null;
    }
}
