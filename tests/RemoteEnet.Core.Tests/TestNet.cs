using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

// Feste Ports (6801, 8888, 6899) und der Subnetz-Scan vertragen keine parallelen Tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteEnet.Core.Tests;

/// <summary>Adressen des Test-Namensraums (test.sh): enet0 = 169.254.77.1, jede 169.254.77.x ist lokal.</summary>
static class TestNet
{
    public static IPAddress Ip(int host) => IPAddress.Parse($"169.254.77.{host}");
    public static readonly IPAddress Enet = Ip(1);

    /// <summary>Antwort der HU (0x63) auf 22 17 2A: ihre IP 169.254.77.7.</summary>
    public static readonly byte[] IpOfHu = [0x62, 0x17, 0x2A, 0x00, 169, 254, 77, 7];

    /// <summary>Verbundenes TCP-Paar über Loopback: (Client-Seite, angenommene Seite).</summary>
    public static (TcpClient, TcpClient) Pair()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var a = new TcpClient();
        a.Connect((IPEndPoint)l.LocalEndpoint);
        return (a, l.AcceptTcpClient());
    }

    /// <summary>HSFZ-Frame: Länge, Control 1, [src][dst][uds].</summary>
    public static byte[] Frame(byte src, byte dst, byte[] uds)
    {
        var f = new byte[8 + uds.Length];
        BinaryPrimitives.WriteInt32BigEndian(f, uds.Length + 2);
        f[5] = 1; f[6] = src; f[7] = dst;
        uds.CopyTo(f, 8);
        return f;
    }

    /// <summary>Schein-ZGW/ECU auf ip:6801: beantwortet jede Anfrage tester→target mit answer(target, uds), von target an tester.</summary>
    public static TcpListener Hsfz(IPAddress ip, Func<byte, byte[], byte[]?> answer)
    {
        var l = new TcpListener(ip, 6801);
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await l.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var _ = c;
                    var s = c.GetStream();
                    var hdr = new byte[6];
                    while (await s.ReadAtLeastAsync(hdr, 6, false) == 6)
                    {
                        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(hdr)];
                        await s.ReadExactlyAsync(body);
                        if (answer(body[1], body[2..]) is { } a) await s.WriteAsync(Frame(body[1], body[0], a));
                    }
                });
            }
        });
        return l;
    }

    public static async Task<byte[]> Read(NetworkStream s, int count)
    {
        var b = new byte[count];
        await s.ReadExactlyAsync(b, new CancellationTokenSource(5000).Token);
        return b;
    }

    /// <summary>true, wenn die Gegenstelle die Verbindung schließt oder zurücksetzt.</summary>
    public static async Task<bool> Closed(NetworkStream s)
    {
        try { return await s.ReadAsync(new byte[1], new CancellationTokenSource(5000).Token) == 0; }
        catch (IOException) { return true; }
    }
}
