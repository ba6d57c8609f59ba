using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteEnet.Core.Tests;

public class ControlPortTests
{
    const int ControlPort = 6900;
    [Fact]
    public async Task DirectLinkReachesEcuAndLearnsItsIp()
    {
        using var hu = TestNet.Hsfz(TestNet.Ip(7), (_, _) => TestNet.IpOfHu);
        var direct = new DirectLinkClient { Relay = () => new RelayClient { EnetAddress = TestNet.Enet, ZgwAddress = TestNet.Ip(2) } };
        var control = new ControlListener(direct, new HttpBackhaul());
        Assert.True(control.Start(TestNet.Enet, ControlPort));
        try
        {
            using var tunnel = await DirectLinkTunnel.OpenAsync(TestNet.Enet, ControlPort, TestNet.Ip(7), 6801, 3000, default);
            Assert.NotNull(tunnel);
            Assert.Equal(TestNet.IpOfHu, await DirectLinkTunnel.UdsAsync(tunnel.GetStream(), 0xF4, 0x63, Kwp2000.ReadDid(0x172A), 3000, default));
            Assert.True(SpinWait.SpinUntil(() => direct.Learned.Any(c => c.Ecu == 0x63 && c.Ip.Equals(TestNet.Ip(7))), 2000));

            Assert.Null(await DirectLinkTunnel.OpenAsync(TestNet.Enet, ControlPort, TestNet.Ip(2), 6801, 3000, default));
            using var stranger = new TcpClient();
            await stranger.ConnectAsync(TestNet.Enet, ControlPort);
            await stranger.GetStream().WriteAsync("hallo\n"u8.ToArray());
            Assert.StartsWith("direct-fail", await DirectLinkTunnel.ReadLineAsync(stranger.GetStream(), 3000, default));
        }
        finally { control.Stop(); }
    }

    [Fact]
    public async Task DirectLinkListenerTunnelsTesterOrClosesOnFail()
    {
        using var client = new TcpListener(TestNet.Ip(31), ControlPort);
        client.Start();
        var alias = new DirectLinkListener(TestNet.Ip(30), 6801, TestNet.Ip(31), ControlPort);
        Assert.True(alias.Start());
        try
        {
            async Task<(TcpClient, TcpClient)> Open(string reply)
            {
                var tester = new TcpClient();
                await tester.ConnectAsync(TestNet.Ip(30), 6801);
                var ctl = await client.AcceptTcpClientAsync();
                Assert.Equal(DirectLinkProtocol.Header(TestNet.Ip(30), 6801), await DirectLinkTunnel.ReadLineAsync(ctl.GetStream(), 3000, default));
                await ctl.GetStream().WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                return (tester, ctl);
            }
            var (tester, ctl) = await Open(DirectLinkProtocol.Ok());
            using (tester) using (ctl)
            {
                byte[] request = TestNet.Frame(0xF4, 0x63, [0x22, 0x17, 0x2A]);
                await tester.GetStream().WriteAsync(request);
                Assert.Equal(request, await TestNet.Read(ctl.GetStream(), request.Length));
                await ctl.GetStream().WriteAsync(TestNet.IpOfHu);
                Assert.Equal(TestNet.IpOfHu, await TestNet.Read(tester.GetStream(), TestNet.IpOfHu.Length));
            }
            (tester, ctl) = await Open(DirectLinkProtocol.Fail("ECU nicht erreichbar"));
            using (tester) using (ctl)
                Assert.True(await TestNet.Closed(tester.GetStream()));
        }
        finally { alias.Stop(); }
    }

    [Fact]
    public async Task HttpBackhaulJoinsEcuToJetty()
    {
        using var jetty = new TcpListener(IPAddress.Loopback, 8888);
        jetty.Start();
        var backhaul = new HttpBackhaul();
        var control = new ControlListener(new DirectLinkClient(), backhaul);
        backhaul.OnConnect = (id, from) => _ = HttpJoinOperator.JoinAsync(TestNet.Enet, ControlPort, id, IPAddress.Loopback, default);
        Assert.True(backhaul.Start(TestNet.Enet));
        Assert.True(control.Start(TestNet.Enet, ControlPort));
        try
        {
            using var ecu = new TcpClient(new IPEndPoint(TestNet.Ip(9), 0));
            await ecu.ConnectAsync(TestNet.Enet, 8888);
            byte[] request = "GET /swe HTTP/1.1\r\n\r\n"u8.ToArray(), answer = "HTTP/1.1 200 OK\r\n\r\n"u8.ToArray();
            await ecu.GetStream().WriteAsync(request);
            using var esys = await jetty.AcceptTcpClientAsync();
            Assert.Equal(request, await TestNet.Read(esys.GetStream(), request.Length));
            await esys.GetStream().WriteAsync(answer);
            Assert.Equal(answer, await TestNet.Read(ecu.GetStream(), answer.Length));

            var log = new List<string>();
            await HttpJoinOperator.JoinAsync(TestNet.Enet, ControlPort, 999, IPAddress.Loopback, default, log.Add);
            Assert.Contains(log, l => l.Contains("httpconn #999 unbekannt"));
        }
        finally { control.Stop(); backhaul.Stop(); }
    }
}
