using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void IsoTpSegmentsAndReassembles()
    {
        var message = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();
        var frames = IsoTp.Segment(message);
        Assert.Equal(3, frames.Length);
        var r = new IsoTp.Reassembler();
        Assert.Null(r.Feed(frames[0]));
        Assert.Null(r.Feed(frames[1]));
        Assert.Equal(message, r.Feed(frames[2]));
        Assert.Equal(new byte[] { 0x3E, 0x02 }, r.Feed(IsoTp.Segment(Kwp2000.Tester())[0]));
    }

    [Fact]
    public void Kwp2000BuildsAndParses()
    {
        Assert.Equal(new byte[] { 0x22, 0x17, 0x2A }, Kwp2000.ReadDid(0x172A));
        Assert.True(Kwp2000.TryPositive([0x62, 0x17, 0x2A], Kwp2000.ReadDataByIdentifier, out var payload));
        Assert.Equal(new byte[] { 0x17, 0x2A }, payload);
        Assert.False(Kwp2000.TryPositive([0x7F, 0x22, 0x31], Kwp2000.ReadDataByIdentifier, out _));
        Assert.True(Kwp2000.IsNegative([0x7F, 0x22, 0x31], out var nrc));
        Assert.Equal(0x31, nrc);
        Assert.False(Kwp2000.IsNegative([0x62, 0x17, 0x2A], out _));
        Assert.Equal("WBAJA5C50KB000001", Kwp2000.ParseVin([0x5A, 0x80, .. "WBAJA5C50KB000001"u8]));
    }

    [Fact]
    public async Task LogServerSendsBacklogThenLiveLinesToEveryViewer()
    {
        using var cts = new CancellationTokenSource(5000);
        using var server = new LogServer(0, IPAddress.Loopback);
        server.Start(cts.Token);
        server.Publish("vorher");
        var viewers = new List<StreamReader>();
        for (int i = 0; i < 2; i++)
        {
            var c = new TcpClient();
            await c.ConnectAsync(IPAddress.Loopback, server.Port);
            viewers.Add(new StreamReader(c.GetStream()));
            Assert.Equal("vorher", await viewers[i].ReadLineAsync(cts.Token));
        }
        server.Publish("live");
        foreach (var v in viewers) Assert.Equal("live", await v.ReadLineAsync(cts.Token));
        viewers.ForEach(v => v.Dispose());
    }
}
