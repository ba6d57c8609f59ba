/*
 * Broadcasts a JSON "enet-client" announcement over UDP that describes this machine, its vehicle
 * data and its relay state. It also receives such announcements and turns them into AnnounceInfo
 * records. Start runs a background loop that rebuilds the announcement every two seconds from the
 * public fields and from the values stored by SetVehicle and SetLive. Each round sends it to the
 * directed broadcast of every up IPv4 interface, to the multicast group and to 255.255.255.255.
 * Other threads may change these fields at any time, and each round sends whatever values are
 * current. ListenAsync binds the same port, joins the group and passes each parsed announcement to
 * a callback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace RemoteEnet.Core;

public sealed class Announcer
{
    /// <summary>
    /// Used both as the destination port of every send and as the port that ListenAsync binds.
    /// </summary>
    public const int Port = 6899;
    // Multicast-Fallback-Gruppe aus der Admin-Scoped IPv4-Multicast-Range 239.0.0.0/8.
    public static readonly IPAddress Group = IPAddress.Parse("239.7.7.7");
    /// <summary>
    /// These flags and counters are only copied into the next round's announcement; changing them
    /// does not trigger a send.
    /// </summary>
    public volatile bool Busy;
    public volatile bool Relay;
    public volatile bool RelayBusy;
    public volatile bool FlashActive;
    // Weiterleitungsrate und -Spitze als Kontext in der Ankündigung
    public volatile int RateKbps;
    public volatile int RatePeak;
    // App-Build-Kennung
    public long AppBuild;
    public volatile bool AppBeta;
    public int FramesFwd;   // Relay weitergeleitet
    public int FramesDel;   // Relay verworfen
    // Relay-Diagnose: Sequenznummer des Protokolls
    public volatile int RelayLogSeq;
    /// <summary>
    /// Token source of the running send loop; each Start replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public string Name = Environment.MachineName;
    /// <summary>
    /// Announced as "port"; the listener combines it with the sender's address to form the Id.
    /// </summary>
    public int ControlPort = 6900;

    /// <summary>
    /// Yields every IPv4 unicast address of each interface that is up and not loopback, so an
    /// interface with several addresses yields each of them.
    /// </summary>
    public static IEnumerable<IPAddress> LocalIPv4s()
    {
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up) continue;
            if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in iface.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork) yield return a.Address;
        }
    }

    /// <summary>
    /// Stored strings are sent unchanged; until the first call they are empty.
    /// </summary>
    public void SetVehicle(string vin, string modell, string istufe, string istufewerk, string baudatum, string typ)
    {
        _vin = vin; _modell = modell; _istufe = istufe; _istufewerk = istufewerk; _baudatum = baudatum; _typ = typ;
    }
    public volatile string AdapterIp = "";
    public volatile string AdapterMode = "";
    public volatile string IdentHex = "";
    public volatile string AppOs = "";      // Betriebssystem der App
    /// <summary>
    /// When this is empty, the announcement uses UdpDiscoveryRelay.LastDoipHex instead.
    /// </summary>
    public volatile string IdentDoipHex = ""; // Fzg-Ident aus DoIP
    public volatile string RelayLog = "";   // Relay-Diagnose: kompakte Ereignisse
    private volatile string _vin = "", _modell = "", _istufe = "", _istufewerk = "", _baudatum = "", _typ = "";

    public void SetLive(string zgw, string km, string spannung, string pad, string akku)
    { _zgw = zgw; _km = km; _spannung = spannung; _pad = pad; _akku = akku; }
    /// <summary>
    /// Defaults to true, matching the listener, which also assumes true when "zgwconn" is absent.
    /// </summary>
    public volatile bool ZgwLive = true;

    private volatile string _zgw = "", _km = "", _spannung = "", _pad = "", _akku = "";

    /// <summary>
    /// Stop is called first, so a repeated Start cancels the previous loop instead of running two.
    /// The task is not awaited; any exception in a round is swallowed, and the loop tries again
    /// after the delay.
    /// </summary>
    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // These property names become the JSON keys that Parse reads back, e.g.
                    // "ratekb" maps to RateKbps, so a rename here breaks the listener. appbuild is
                    // sent as a string and read back with long.TryParse.
                    var announce = Wire.JsonBytes(new
                    {
                        type = "enet-client", name = Name, port = ControlPort,
                        vin = _vin, modell = _modell, istufe = _istufe, istufewerk = _istufewerk,
                        baudatum = _baudatum, typ = _typ,
                        busy = Busy, relay = Relay,
                        zgwconn = ZgwLive, relaybusy = RelayBusy, flashactive = FlashActive,
                        ratekb = RateKbps, peakkb = RatePeak, fwd = FramesFwd, del = FramesDel,
                        zgw = _zgw, km = _km, spannung = _spannung, pad = _pad, akku = _akku,
                        adapter = AdapterIp, mode = AdapterMode, ident = IdentHex,
                        identdoip = IdentDoipHex.Length > 0 ? IdentDoipHex : UdpDiscoveryRelay.LastDoipHex,
                        appbuild = AppBuild.ToString(), appbeta = AppBeta, appos = AppOs
                    });
                    // Diagnose-Datagramm (enet-relaylog), nur wenn Ereignisse vorliegen.
                    var rl = RelayLog;
                    // Built only when RelayLog holds text; it goes to the per-interface broadcast
                    // and group targets but not to the limited broadcast.
                    byte[]? logDatagram = rl.Length > 0
                        ? Wire.JsonBytes(new { type = "enet-relaylog", name = Name, seq = RelayLogSeq, data = rl })
                        : null;

                    foreach (var (adapter, bcast) in BroadcastTargets())
                    {
                        try
                        {
                            // Binding to the adapter's address with port 0 sends the datagram out
                            // through that interface from an ephemeral port.
                            using var uc = new UdpClient(new IPEndPoint(adapter, 0));
                            uc.EnableBroadcast = true;
                            uc.Send(announce, announce.Length, new IPEndPoint(bcast, Port));
                            if (logDatagram != null) uc.Send(logDatagram, logDatagram.Length, new IPEndPoint(bcast, Port));
                            // SO_MULTICAST_IF pro Interface: Multicast-Gruppe als Fallback
                            try
                            {
                                // Points the group send at this adapter as well; if that fails,
                                // only the multicast copy is skipped.
                                uc.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, adapter.GetAddressBytes());
                                uc.Send(announce, announce.Length, new IPEndPoint(Group, Port));
                                if (logDatagram != null) uc.Send(logDatagram, logDatagram.Length, new IPEndPoint(Group, Port));
                            }
                            catch { /* Interface ohne Mcast-Route – egal, Broadcast deckt ab */ }
                        }
                        catch { }
                    }
                    // zusätzlich limitierter Broadcast 255.255.255.255
                    try
                    {
                        // Unbound client, so the operating system picks the outgoing interface;
                        // only the announcement is sent here.
                        using var uc = new UdpClient();
                        uc.EnableBroadcast = true;
                        uc.Send(announce, announce.Length, new IPEndPoint(IPAddress.Broadcast, Port));
                    }
                    catch { }
                }
                catch { }
                // Cancelling the token makes the delay throw, and the break ends the task.
                try { await Task.Delay(2000, ct); } catch { break; }
            }
        });
    }

    /// <summary>
    /// Only signals cancellation and does not wait; a round already in progress still completes its
    /// sends.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>Empfängt die enet-client-Ankündigungen (Broadcast und Gruppe) bis <paramref name="ct"/>;
    /// andere Typen (enet-relaylog) und Datagramme, die kein solches JSON sind, werden übergangen.</summary>
    public static async Task ListenAsync(Action<AnnounceInfo> found, CancellationToken ct)
    {
        using var uc = new UdpClient();
        // Lets several listeners on one machine share the announce port.
        uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        uc.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        try { uc.JoinMulticastGroup(Group); } catch { /* keine Mcast-Route – Broadcast deckt ab */ }
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            // Only cancellation ends the loop quietly; any other receive error propagates out of
            // ListenAsync.
            try { r = await uc.ReceiveAsync(ct); } catch (OperationCanceledException) { break; }
            // Host comes from the datagram's source address, not from the announced "adapter"
            // field.
            if (Parse(r.RemoteEndPoint.Address, r.Buffer) is { } info) found(info);
        }
    }

    /// <summary>
    /// Returns null for malformed JSON, a missing "type" or any type other than enet-client. A
    /// missing string becomes "", a missing bool takes its default and a missing int becomes 0, but
    /// a value of the wrong JSON kind throws and the whole datagram is dropped.
    /// </summary>
    private static AnnounceInfo? Parse(IPAddress host, byte[] datagram)
    {
        try
        {
            using var doc = JsonDocument.Parse(datagram);
            var j = doc.RootElement;
            if (j.GetProperty("type").GetString() != "enet-client") return null;
            string S(string n) => j.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
            bool B(string n, bool d = false) => j.TryGetProperty(n, out var v) ? v.GetBoolean() : d;
            int I(string n) => j.TryGetProperty(n, out var v) ? v.GetInt32() : 0;
            int port = I("port");
            return new AnnounceInfo($"{host}:{port}", host, port,
                S("vin"), S("modell"), S("istufe"), S("istufewerk"), S("baudatum"), S("typ"),
                B("busy"), B("relay"), S("zgw"), S("km"), S("spannung"), S("pad"), S("akku"),
                S("name"), B("zgwconn", true), B("relaybusy"), B("flashactive"),
                I("ratekb"), I("peakkb"), I("fwd"), I("del"),
                S("adapter"), S("mode"), S("ident"), S("identdoip"),
                long.TryParse(S("appbuild"), out var build) ? build : 0, B("appbeta"), S("appos"));
        }
        catch { return null; }
    }

    /// <summary>
    /// Pairs each usable IPv4 address with its subnet's directed broadcast address; addresses
    /// without a 4-byte mask are skipped.
    /// </summary>
    private static IEnumerable<(IPAddress adapter, IPAddress bcast)> BroadcastTargets()
    {
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up) continue;
            if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var ua in iface.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var addr = ua.Address.GetAddressBytes();
                var mask = ua.IPv4Mask?.GetAddressBytes();
                if (mask is null || mask.Length != 4) continue;
                var b = new byte[4];
                for (int i = 0; i < 4; i++) b[i] = (byte)(addr[i] | (~mask[i] & 0xFF));
                yield return (ua.Address, new IPAddress(b));
            }
        }
    }
}
