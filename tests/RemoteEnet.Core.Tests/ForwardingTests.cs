using System.Net.Sockets;

namespace RemoteEnet.Core.Tests;

public class ForwardingTests
{
    [Fact]
    public async Task ZgwAliasPassesBytesBothWays()
    {
        using var relay = new TcpListener(TestNet.Ip(20), 6801);
        relay.Start();
        var alias = new ZgwAliasListener(TestNet.Ip(10), [6801], TestNet.Ip(20));
        Assert.True(alias.Start());
        try
        {
            using var tester = new TcpClient();
            await tester.ConnectAsync(TestNet.Ip(10), 6801);
            using var car = await relay.AcceptTcpClientAsync();
            byte[] request = TestNet.Frame(0xF4, 0x10, [0x22, 0xF1, 0x90]), answer = TestNet.Frame(0x10, 0xF4, [0x62, 0xF1, 0x90, 0x57]);
            await tester.GetStream().WriteAsync(request);
            Assert.Equal(request, await TestNet.Read(car.GetStream(), request.Length));
            await car.GetStream().WriteAsync(answer);
            Assert.Equal(answer, await TestNet.Read(tester.GetStream(), answer.Length));
        }
        finally { alias.Stop(); }
    }

    [Fact]
    public async Task ZgwAliasClosesTesterWhenRelayUnreachable()
    {
        var alias = new ZgwAliasListener(TestNet.Ip(10), [6801], TestNet.Ip(21));
        Assert.True(alias.Start());
        try
        {
            using var tester = new TcpClient();
            try
            {
                await tester.ConnectAsync(TestNet.Ip(10), 6801);
                Assert.True(await TestNet.Closed(tester.GetStream()));
            }
            catch (SocketException e) when (e.SocketErrorCode != SocketError.ConnectionRefused) { }   // schon beim Verbinden zurückgesetzt
        }
        finally { alias.Stop(); }
    }

    [Fact]
    public async Task PumpReportsEachHsfzFrameOnceWhenSplitOrBatched()
    {
        byte[] small = TestNet.Frame(0x63, 0xF4, [0x62, 0x17, 0x2A]), big = TestNet.Frame(0x60, 0xF4, [0x76, .. new byte[40000]]);
        byte[] ack = [0, 0, 0, 2, 0, 2, 0xF4, 0x63];   // Control 2: keine Diagnosenachricht
        byte[] input = [.. small, .. ack, .. small, .. big, .. small];   // kleine Frames in einem Block, big über mehrere
        var dst = new MemoryStream();
        var seen = new List<(byte, int)>();
        await TcpProxy.PumpAsync(new MemoryStream(input), dst, "ZGW > Op", port: 6801, onResp: (src, uds) => seen.Add((src, uds.Length)));
        Assert.Equal(input, dst.ToArray());
        Assert.Equal([(0x63, 3), (0x63, 3), (0x60, 40001), (0x63, 3)], seen);
    }
}
