using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteEnet.Core;

/// <summary>
/// Direktlink vom Operator zu einer Ethernet-ECU hinter dem Gateway. Die
/// ECU-IPs werden aus 62 17 2A-Antworten im Relay, per aktiver Abfrage
/// (22 17 2A) oder per Port-Scan auf 6801 gelernt.
/// </summary>
public sealed class DirectLinkClient
{
    public RelayGate? Gate;
    public Action<string>? Log;

    /// <summary>Meldet eine neu gelernte ECU-IP mit ihrer Quelle.</summary>
    public Action<EcuIpConfig, string>? OnLearned;
    public Action<string>? Trace;
    public Action<int>? OnBytes;
    public Action<byte>? OnReqService;
    public Func<bool>? DumpEnabled;
    public Action<string>? OnCapture;
    public Action? OnFrameFwd;
    public Action? OnFrameDeliver;
    public bool SimulateUnreachable;

    public const int ConnectRetryMs = 5000;
    public const int ConnectStepMs = 400;
    private int _active;
    public int ActiveStreams => _active;

    public IReadOnlyCollection<EcuIpConfig> Learned => _learned.Values.ToList();

    public async Task HandleAsync(TcpClient op, IPAddress ecu, int port, CancellationToken ct)
    {
        RelayClient? rc = Relay();
        IPAddress? enet = rc?.EnetAddress;
        IPAddress? zgw = rc?.ZgwAddress;
        bool icom = rc?.IcomMode ?? false;
        IPAddress? from = (op.Client.RemoteEndPoint as IPEndPoint)?.Address;
        string tag = LabelFor(ecu);
        Log?.Invoke($"Direktlink: Anfrage {tag}:{port} von {from} (enet={enet?.ToString() ?? "-"}, zgw={zgw?.ToString() ?? "-"}, icom={icom}, streams={_active})");
        using (op)
        {
            NetworkStream os;
            try { os = op.GetStream(); }
            catch (Exception e) { Log?.Invoke("Direktlink: Stream-Fehler " + e.Message); return; }

            if (!DirectLinkPolicy.IsAllowed(ecu, port, zgw, enet, icom, _active, out string? why))
            {
                Log?.Invoke($"Direktlink {tag}:{port} von {from} abgewiesen: {why}");
                await WriteLine(os, DirectLinkProtocol.Fail(why), ct);
                return;
            }

            if (SimulateUnreachable)
            {
                Log?.Invoke($"Direktlink {tag}:{port}: TEST 'ECU unerreichbar' -> direct-fail");
                await WriteLine(os, DirectLinkProtocol.Fail("TEST: ECU unerreichbar simuliert"), ct);
                return;
            }

            TcpClient? ecuTcp = null;
            // All attempts share one 5 s deadline. A timeout costs 1.5 s plus the 0.4 s pause, so
            // at most three timed-out attempts fit (starting at 0, 1.9 and 3.8 s). Fast refusals
            // allow about a dozen.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ConnectRetryMs);
            string lastErr = "";
            int attempts = 0;
            while (ecuTcp == null && DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                attempts++;
                // A fresh socket is bound to the enet address with an ephemeral port on every
                // attempt. The connection therefore leaves through that interface, and a failed
                // socket is never reused.
                var probe = new TcpClient(new IPEndPoint(enet!, 0));
                try
                {
                    probe.NoDelay = true;
                    Task connect = probe.ConnectAsync(ecu, port);
                    // If ct is cancelled, the delay task finishes first and the attempt is
                    // recorded as a timeout. The pause below then throws and ends the loop.
                    Task done = await Task.WhenAny(connect, Task.Delay(1500, ct));
                    // A faulted connect also completes the WhenAny, so Connected is what separates
                    // success from refusal.
                    if (done == connect && probe.Connected)
                    {
                        ecuTcp = probe;
                        break;
                    }
                    if (done == connect)
                    {
                        lastErr = connect.Exception?.GetBaseException() is SocketException se
                            ? $"{se.SocketErrorCode} ({se.Message})"
                            : connect.Exception?.GetBaseException().Message ?? "Verbindung abgelehnt";
                    }
                    else
                    {
                        lastErr = "Timeout (1,5 s, kein SYN-ACK)";
                    }
                }
                catch (Exception e)
                {
                    lastErr = e is SocketException se ? $"{se.SocketErrorCode} ({se.Message})" : e.Message;
                }
                try { probe.Close(); } catch { }
                Log?.Invoke($"Direktlink {tag}:{port}: Versuch {attempts} fehlgeschlagen: {lastErr}");
                try { await Task.Delay(ConnectStepMs, ct); }
                catch { break; }
            }

            if (ecuTcp == null)
            {
                Log?.Invoke($"Direktlink {tag}:{port}: ECU nicht erreichbar nach {attempts} Versuchen ({lastErr}) -> direct-fail");
                await WriteLine(os, DirectLinkProtocol.Fail($"ECU {ecu}:{port} nicht erreichbar ({lastErr})"), ct);
                return;
            }

            // Only connected sessions are counted. Requests that are rejected or fail never touch
            // the counter, and the finally block undoes this increment.
            Interlocked.Increment(ref _active);
            if (Gate != null && from != null) Gate.Register(op, from);
            Log?.Invoke($"Direktlink {tag}:{port} <- Operator {from}: verbunden (Versuch {attempts}), Transfer laeuft");
            try
            {
                // The operator gets the OK line before any payload, so it can tell the handshake
                // from forwarded data.
                await WriteLine(os, DirectLinkProtocol.Ok(), ct);
                using TcpClient et = ecuTcp; using NetworkStream es = ecuTcp.GetStream();
                // Port 22 traffic is only counted. It gets no trace, capture, frame or service
                // hooks, and port 0 is passed instead of the real port.
                var up = port == 22
                    ? TcpProxy.PumpAsync(os, es, "Op > " + tag + ":22", null, null, null, OnBytes, ct, 0, null, null, null, null, null, null)
                    : TcpProxy.PumpAsync(os, es, "Op > " + tag, null, null, Trace, OnBytes, ct, port, OnReqService, OnCapture, DumpEnabled, OnFrameFwd, null, null);
                var down = port == 22
                    ? TcpProxy.PumpAsync(es, os, tag + ":22 > Op", null, null, null, OnBytes, ct, 0, null, null, null, null, null, null)
                    : TcpProxy.PumpAsync(es, os, tag + " > Op", null, null, Trace, OnBytes, ct, port, null, OnCapture, DumpEnabled, OnFrameDeliver, null, OnResp);
                // Tritt der EINE Verkehrsstrom ab, ist auch die Session AUS.
                await Task.WhenAny(up, down);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log?.Invoke("Direktlink " + tag + ": " + e.Message); }
            finally
            {
                if (Gate != null) Gate.Unregister(op);
                Interlocked.Decrement(ref _active);
                Log?.Invoke($"Direktlink {tag}:{port} geschlossen");
            }
        }
    }

    private string LabelFor(IPAddress ip)
    {
        if (!_learned.TryGetValue(ip.ToString(), out EcuIpConfig? cfg)) return $"ECU {ip}";
        return $"ECU {cfg.Ecu:X2}";
    }

    /// <summary>
    /// Send errors are swallowed. A caller that writes a Fail line always goes on to return
    /// normally.
    /// </summary>
    internal static async Task WriteLine(NetworkStream s, string line, CancellationToken ct)
    {
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            await s.WriteAsync(data, 0, data.Length, ct);
        }
        catch { }
    }

    // 62 17 2A -> ECU-IP lernen
    public void OnResp(byte src, byte[] uds)
    {
        if (EcuIpConfig.Parse(src, uds) is { } cfg)
            Learn(cfg, "62 17 2A im Relay");
    }

    /// <summary>Fragt jede Ethernet-ECU aktiv per 22 17 2A über das Gateway nach ihrer IP.</summary>
    public int LearnActive(IPAddress zgw, byte tester, int port = 6801)
    {
        int learned = 0;
        foreach (byte ecu in HsfzReader.EthernetEcus)
            if (HsfzReader.ReadEcuIp(zgw, ecu, tester, port, 2500, null) is { } cfg) { Learn(cfg, "22 17 2A aktiv"); learned++; }
        return learned;
    }

    /// <summary>Subnetz-Scan auf Port 6801: das Subnetz des ZGW und, bei Link-Local, zusätzlich 169.254.199.0/24; ZGW und enet werden ausgelassen.</summary>
    public async Task<int> LearnScanAsync(IPAddress zgw, IPAddress? enet, CancellationToken ct)
    {
        var bytes = zgw.GetAddressBytes();
        // Only IPv4 can be scanned, so any other address family yields 0.
        if (bytes.Length != 4) return 0;
        bool linkLocal = bytes[0] == 169 && bytes[1] == 254;
        var seen = new HashSet<string>();
        var found = new ConcurrentBag<IPAddress>();
        // At most 48 probes are in flight. Enqueue takes a slot before starting a probe, and Probe
        // releases it in finally.
        using var gate = new SemaphoreSlim(48);
        var tasks = new List<Task>();
        async Task Probe(IPAddress ip)
        {
            try
            {
                using var tcp = new TcpClient(new IPEndPoint(enet!, 0));
                var connect = tcp.ConnectAsync(ip, 6801);
                // A host counts only if it accepts within 500 ms. Cancellation ends the wait as
                // "not found".
                if ((await Task.WhenAny(connect, Task.Delay(500, ct))) == connect && tcp.Connected)
                    found.Add(ip);
            }
            catch { } finally { gate.Release(); }
        }
        async Task Enqueue(IPAddress ip)
        {
            // On cancellation WaitAsync throws, and the exception leaves LearnScanAsync without
            // awaiting probes already started.
            await gate.WaitAsync(ct); tasks.Add(Probe(ip));
        }
        async Task ScanSubnet(byte n0, byte n1, byte n2)
        {
            // Hosts .1 to .254 are probed, so network and broadcast addresses are skipped.
            for (int h = 1; h <= 254; h++)
            {
                var a = new IPAddress(new byte[] { n0, n1, n2, (byte)h });
                if (!a.Equals(enet) && !a.Equals(zgw) && seen.Add(a.ToString())) await Enqueue(a);
            }
        }
        await ScanSubnet(bytes[0], bytes[1], bytes[2]);
        // A link-local ZGW outside x.x.199 adds a second /24, for up to 508 probes in total.
        if (linkLocal && bytes[2] != 199) await ScanSubnet(169, 254, 199);
        try { await Task.WhenAll(tasks); } catch { }
        int n = 0;
        // Hits are learned with ECU 0 as a placeholder, in order of their last octet. Addresses
        // that are not link-local are dropped.
        foreach (var ip in found.OrderBy(i => i.GetAddressBytes()[3]))
            if (DirectLinkPolicy.IsLinkLocal(ip)) { Learn(new EcuIpConfig { Ecu = 0, Ip = ip }, "Port-Scan 6801"); n++; }
        return n;
    }

    private void Learn(EcuIpConfig cfg, string source)
    {
        RelayClient? rc = Relay();
        // Only link-local addresses are learned, and never the ZGW or enet address themselves.
        if (!DirectLinkPolicy.IsLinkLocal(cfg.Ip)) return;
        if (rc?.ZgwAddress != null && cfg.Ip.Equals(rc.ZgwAddress)) return;
        if (rc?.EnetAddress != null && cfg.Ip.Equals(rc.EnetAddress)) return;
        // Das Gateway selbst (0x10) wird nicht als Direktlink-Ziel gelernt.
        if (cfg.Ecu == 0x10) return;
        string key = cfg.Ip.ToString();
        bool added;
        if (_learned.TryGetValue(key, out var existing))
        {
            // An existing entry is replaced only when a known ECU address overrides a scan
            // placeholder. Any other duplicate is ignored and not reported.
            added = existing.Ecu == 0 && cfg.Ecu != 0; // Scan-Eintrag ohne ECU-Adresse durch eine bekannte ECU ersetzen
            if (added) _learned[key] = cfg;
        }
        else
        {
            _learned[key] = cfg;
            added = true;
        }
        if (added) Log?.Invoke($"Direktlink: Ethernet-ECU gelernt {cfg} ({source})");
        if (added) OnLearned?.Invoke(cfg, source);
    }

    public void Clear() => _learned.Clear();

    public Func<RelayClient?> Relay = () => null;
    private readonly ConcurrentDictionary<string, EcuIpConfig> _learned = new(StringComparer.Ordinal);
}
