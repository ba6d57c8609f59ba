/*
 * Accepts tester TCP connections on an alias IP, one listener per configured port, and relays each
 * connection to the same port on the client host through TcpProxy.PumpAsync in both directions.
 * Start binds the ports one after another with retries and starts one accept loop per port. All
 * loops share one cancellation token that Stop cancels before it stops the listeners. Each
 * accepted connection opens its own relay connection and resets the tester socket if that
 * connection fails.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core;

// ZGW-Alias-Listener: nimmt Tester-Verbindungen (E-Sys/ISTA) auf der Alias-IP an und reicht sie
// je Port an denselben Port des Client-Hosts weiter.
public sealed class ZgwAliasListener
{
    readonly IPAddress _alias;
    readonly int[] _ports;
    /// <summary>
    /// The first port is the one shown in EsysUrl; an empty port array makes the constructor throw.
    /// </summary>
    readonly int _port;
    readonly IPAddress _clientHost;
    readonly Action<string>? _log;
    readonly List<TcpListener> _listeners = new();
    CancellationTokenSource? _cts;
    public IPAddress Alias => _alias;
    public string EsysUrl => $"tcp://{_alias}:{_port}";

    public ZgwAliasListener(IPAddress alias, int[] ports, IPAddress clientHost, Action<string>? log = null,
        Action<int>? onBytes = null)
    {
        _alias = alias; _ports = ports; _port = ports[0]; _clientHost = clientHost; _log = log;
        _onBytes = onBytes;
    }

    readonly Action<int>? _onBytes;

    public bool Start()
    {
        // Stopping first releases listeners and loops from an earlier Start before the same ports
        // are bound again.
        Stop();
        _cts = new CancellationTokenSource();
        foreach (int port in _ports)
        {
            // Bind-Retry (bis ~12 s): die Alias-IP ist ggf. noch nicht verfuegbar, wenn der Listener startet.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(12000);
            string lastErr = "";
            TcpListener? l = null;
            // Retries every 250 ms. Each port gets its own 12 s deadline, so with three ports a
            // start can take up to about 36 s.
            while (true)
            {
                try { l = new TcpListener(_alias, port); l.Start(); break; }
                catch (Exception ex) { lastErr = ex.Message; l = null; }
                if (DateTime.UtcNow >= deadline)
                {
                    _log?.Invoke($"ZGW-Alias: Listener {_alias}:{port} NICHT gestartet ({lastErr})");
                    // Releases ports already bound in this call, so a failed Start leaves no
                    // listener behind.
                    Stop();
                    return false;
                }
                // Waiting on a cancelled delay throws, which ends Start with false and writes no
                // log line.
                try { Task.Delay(250, _cts.Token).Wait(); } catch { return false; }   // Cancel-Ende (Stop)
            }
            _listeners.Add(l);
            // The loop keeps the token of its own Start, so a later Start with a new source does
            // not keep it alive.
            var ct = _cts.Token;
            _ = Task.Run(() => AcceptLoop(l, port, ct));
        }
        _log?.Invoke($"ZGW-Alias: E-Sys Gateway-URL jetzt {EsysUrl} (statt {_clientHost}; DoIP: Port 13400) -> Http-Update bindet auf die Client-ENET-IP");
        return true;
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        foreach (var l in _listeners) try { l.Stop(); } catch { }
        _listeners.Clear();
        _cts = null;
    }

    async Task AcceptLoop(TcpListener listener, int port, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var esys = await listener.AcceptTcpClientAsync(ct);
                // The handler is not awaited, so several testers can be relayed at once.
                _ = Task.Run(() => HandleAsync(esys, port, ct), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) _log?.Invoke("ZGW-Alias-Listener: " + ex.Message); }
    }

    async Task HandleAsync(TcpClient esys, int port, CancellationToken ct)
    {
        var esysPeer = (esys.Client.RemoteEndPoint as IPEndPoint)?.Address;
        _log?.Invoke($"ZGW-Alias: Tester (E-Sys/ISTA) verbindet auf {_alias}:{port} (von {esysPeer}) -> Relay {_clientHost}:{port}");
        using TcpClient esysC = esys;
        using var relay = new TcpClient { NoDelay = true };
        try
        {
            esys.NoDelay = true;
            var connect = relay.ConnectAsync(_clientHost, port);
            // If the 8 s delay wins or is cancelled, the tester is reset; the pending connect is
            // not awaited, and disposing relay ends it.
            if (await Task.WhenAny(connect, Task.Delay(8000, ct)) != connect || !relay.Connected)
            {
                // Zero linger makes disposal send a reset instead of a normal close, so the tester
                // sees the failure at once.
                try { esys.LingerState = new LingerOption(true, 0); } catch { }
                _log?.Invoke($"ZGW-Alias: Relay {_clientHost}:{port} nicht erreichbar -> E-Sys-Verbindung zurueckgesetzt");
                return;
            }
            using var es = esys.GetStream();
            using var rs = relay.GetStream();
            var t1 = TcpProxy.PumpAsync(es, rs, "E-Sys > ZGW-Alias", null, null, null, _onBytes, ct);
            var t2 = TcpProxy.PumpAsync(rs, es, "ZGW-Alias > E-Sys", null, null, null, _onBytes, ct);
            // When either direction ends, leaving this block disposes both streams, which also
            // ends the other pump.
            await Task.WhenAny(t1, t2);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log?.Invoke("ZGW-Alias: " + ex.Message); }
        finally
        {
            _log?.Invoke("ZGW-Alias: Verbindung Tester <-> Relay beendet");
        }
    }
}
