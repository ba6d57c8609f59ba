using System.Net;

namespace RemoteEnet.Core.Tests;

public class DirectLinkClientTests
{
    readonly RelayClient _relay = new() { EnetAddress = TestNet.Enet, ZgwAddress = TestNet.Ip(2) };
    readonly List<EcuIpConfig> _reported = new();
    readonly DirectLinkClient _client;

    public DirectLinkClientTests()
    {
        _client = new DirectLinkClient { Relay = () => _relay, OnLearned = (cfg, _) => _reported.Add(cfg) };
    }

    [Fact]
    public void LearnActiveAsksEachEthernetEcuThroughZgw()
    {
        using var zgw = TestNet.Hsfz(TestNet.Ip(2), (ecu, uds) => ecu == 0x63 && uds.SequenceEqual(Kwp2000.ReadDid(0x172A)) ? TestNet.IpOfHu : [0x7F, 0x22, 0x31]);
        Assert.Equal(1, _client.LearnActive(TestNet.Ip(2), 0xF4));
        var cfg = Assert.Single(_client.Learned);
        Assert.Equal((0x63, TestNet.Ip(7)), (cfg.Ecu, cfg.Ip));
        Assert.Equal([cfg], _reported);
    }

    [Fact]
    public async Task LearnScanFindsPort6801SkippingZgwAndEnet()
    {
        var listening = new[] { 1, 2, 7, 8 }.Select(h => TestNet.Hsfz(TestNet.Ip(h), (_, _) => null)).ToList();
        try
        {
            Assert.Equal(2, await _client.LearnScanAsync(TestNet.Ip(2), TestNet.Enet, default));
            Assert.Equal([TestNet.Ip(7), TestNet.Ip(8)], _client.Learned.Select(c => c.Ip).OrderBy(ip => ip.ToString()));
            Assert.Equal(2, _reported.Count);
        }
        finally { listening.ForEach(l => l.Stop()); }
    }

    [Fact]
    public async Task HandleAsyncRefusesNonLinkLocalEcuAndIcomMode()
    {
        Assert.Contains("Link-Local", await Refusal(IPAddress.Loopback));
        _relay.IcomMode = true;
        Assert.Contains("ICOM", await Refusal(TestNet.Ip(7)));
    }

    async Task<string> Refusal(IPAddress ecu)
    {
        var (operatorSide, accepted) = TestNet.Pair();
        using var _ = operatorSide;
        await _client.HandleAsync(accepted, ecu, 6801, default);
        var reply = await DirectLinkTunnel.ReadLineAsync(operatorSide.GetStream(), 2000, default);
        Assert.False(DirectLinkProtocol.TryParseReply(reply!, out var reason));
        return reason;
    }
}
