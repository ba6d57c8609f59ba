namespace RemoteEnet.Core.Tests;

public class VehicleTests
{
    [Fact]
    public void DecodeGivesModelAndIStufen()
    {
        byte[] stufen = [.. "F020"u8, 19, 11, 0x01, 0xF6, .. "F020"u8, 17, 3, 0, 100, 0, 0, 0, 0, 0, 0, 0, 0];
        Assert.Equal(new VehicleInfo("WBAJA5C50KB000001", "JA5C", "G30", "530i", "03/2017", "F020-17-03-100", "F020-19-11-502"),
            VehicleDecoder.Decode("WBAJA5C50KB000001", stufen));
        var unknown = VehicleDecoder.Decode("WBAZZ99990KB00001", []);
        Assert.Equal(("unbekannt", "unbekannt"), (unknown.ModelCode, unknown.ModelName));
    }

    [Fact]
    public async Task DoIpDiscoveryFindsAnsweringZgw()
    {
        byte[] announce = [2, 0xFD, 0, 4, 0, 0, 0, 32, .. "WBAJA5C50KB000001"u8, 0x10, 0x10, .. new byte[13]];
        using var zgw = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(TestNet.Ip(2), 13400));
        var answered = Task.Run(async () =>
        {
            var r = await zgw.ReceiveAsync();
            await zgw.SendAsync(announce, r.RemoteEndPoint);
            return r.Buffer;
        });
        var info = await DoIpDiscovery.DiscoverAsync(TestNet.Enet, TestNet.Ip(2), 13400, 3000, default);
        Assert.Equal(new byte[] { 2, 0xFD, 0, 1, 0, 0, 0, 0 }, await answered);
        Assert.Equal(new ZgwInfo(TestNet.Ip(2), "WBAJA5C50KB000001", Convert.ToHexString(announce)), info);
        Assert.Null(await DoIpDiscovery.DiscoverAsync(TestNet.Enet, TestNet.Ip(3), 13400, 500, default));
    }
}
