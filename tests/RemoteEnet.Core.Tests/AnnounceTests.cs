using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core.Tests;

public class AnnounceTests
{
    [Fact]
    public async Task ListenerFindsAnnouncedClient()
    {
        var found = new TaskCompletionSource<AnnounceInfo>();
        using var cts = new CancellationTokenSource(10_000);
        var listening = Announcer.ListenAsync(i => found.TrySetResult(i), cts.Token);
        using (var other = new UdpClient())
        {
            byte[] relayLog = Wire.JsonBytes(new { type = "enet-relaylog", name = "x", seq = 1, data = "y" });
            other.Send(relayLog, relayLog.Length, new IPEndPoint(TestNet.Enet, Announcer.Port));
        }
        var announcer = new Announcer { Name = "Werkstatt", Busy = true, AppBuild = 20261211 };
        announcer.SetVehicle("WBAJA5C50KB000001", "530i", "G030-24-07-550", "G030-18-11-500", "11/2018", "JA5C");
        announcer.SetLive("verbunden", "42000", "12.6", "", "");
        announcer.Start();
        try
        {
            var info = await found.Task.WaitAsync(cts.Token);
            Assert.Equal(new AnnounceInfo("169.254.77.1:6900", TestNet.Enet, 6900,
                "WBAJA5C50KB000001", "530i", "G030-24-07-550", "G030-18-11-500", "11/2018", "JA5C",
                true, false, "verbunden", "42000", "12.6", "", "", Name: "Werkstatt", AppBuild: 20261211), info);
        }
        finally { announcer.Stop(); cts.Cancel(); await listening; }
    }

    [Fact]
    public void AdapterDetectorFindsLinkLocalEnet()
    {
        var adapters = AdapterDetector.GetIPv4Adapters();
        var enet = Assert.Single(adapters, a => a.Name == "enet0");
        Assert.Equal(TestNet.Enet, enet.Address);
        Assert.Equal(enet, AdapterDetector.FindLinkLocal(adapters));
        Assert.Equal(enet, AdapterDetector.FindByFirstOctet(adapters, 169));
    }
}
