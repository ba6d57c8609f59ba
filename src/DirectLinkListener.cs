/*
 * Accepts tester TCP connections on a local ECU alias address and relays each one through a tunnel
 * opened on a remote client's control port. Start binds the listener, retrying while the alias
 * address cannot yet be bound, then runs AcceptLoop in the background. Each accepted socket gets
 * its own HandleAsync task, which asks DirectLinkTunnel.OpenAsync for a tunnel to the address the
 * tester reached and pumps bytes both ways until one side ends. One CancellationTokenSource is
 * shared by the accept loop and every handler. DirectLinkTunnel also offers UdsAsync, a
 * length-prefixed request/response exchange over an already open tunnel stream.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteEnet.Core;

/// <summary>Hört PER ECU-ALIAS-IP (127.0.0.n) für E-Sys und leitet jede Verbindung in einen Tunnel zum Client,
/// der die Verbindung dann als reinen Stream zum (Loopback-)ECU macht.</summary>
public sealed class DirectLinkListener
{
    private readonly IPAddress _ecu;
    private readonly int _port;
    /// <summary>
    /// Control endpoint of the client; every accepted connection opens its own fresh tunnel
    /// connection here.
    /// </summary>
    private readonly IPAddress _clientHost;
    private readonly int _clientCtlPort;
    private readonly Action<string>? _log;
    /// <summary>
    /// Handed unchanged to both pump directions of every connection.
    /// </summary>
    private readonly Action<int>? _onBytes;

    private TcpListener? _listener;
    /// <summary>
    /// Created in Start and cancelled in Stop; its token reaches the retry wait, the accept loop
    /// and every connection handler.
    /// </summary>
    private CancellationTokenSource? _cts;

    public IPAddress Ecu => _ecu;

    /// <summary>UDS/DoIP-Adresse der ECU (z.B. 0x10 Motor/DME), für die Aktivitätsanzeige. 0 = unbekannt.</summary>
    public byte EcuAddr;

    public DirectLinkListener(IPAddress ecu, int port, IPAddress clientHost, int clientCtlPort,
                              Action<string>? log = null, Action<int>? onBytes = null)
    {
        _ecu = ecu; _port = port;
        _clientHost = clientHost; _clientCtlPort = clientCtlPort;
        _log = log; _onBytes = onBytes;
    }

    /// <summary>Startet den Listener. Wartet kurz, bis der Alias registriert ist (Admin-Helfer).</summary>
    public bool Start()
    {
        // Stopping first means a repeated Start cannot leave an older listener or accept loop
        // running beside the new one.
        Stop();
        _cts = new CancellationTokenSource();
        // Binding fails until the alias address exists on the host, so the bind is retried every
        // 250 ms for up to 12 s, and only the last exception message is logged on failure.
        var deadline = DateTime.UtcNow.AddMilliseconds(12000);
        string? last = null;
        while (true)
        {
            try { _listener = new TcpListener(_ecu, _port); _listener.Start(); break; }
            catch (Exception ex) { last = ex.Message; _listener = null; }
            if (DateTime.UtcNow >= deadline)
            {
                _log?.Invoke($"Direktlink: Listener {_ecu}:{_port} NICHT gestartet ({last}) — Alias gesetzt?");
                return false;
            }
            // A Stop during the wait cancels the delay; Wait then throws and Start reports
            // failure.
            try { Task.Delay(250, _cts.Token).Wait(); } catch { return false; }
        }

        _log?.Invoke($"Direktlink: warte auf E-Sys an {_ecu}:{_port}" + (EcuAddr != 0 ? $" (ECU 0x{EcuAddr:X2})" : ""));
        // The loop runs detached and its task is discarded, so its errors only reach the log.
        _ = Task.Run(() => AcceptLoop(_cts.Token));
        return true;
    }

    public void Stop()
    {
        // Cancelling before stopping the listener means the exception AcceptLoop then gets from
        // the stopped listener is seen as a normal shutdown and not logged.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null; _cts = null;
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var esys = await _listener!.AcceptTcpClientAsync(ct);
                // Handlers run independently, so a slow tunnel setup does not hold up further
                // accepts.
                _ = Task.Run(() => HandleAsync(esys, ct), ct); // Besitz an HandleAsync übergeben
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) _log?.Invoke($"Direktlink-Listener {_ecu}: {ex.Message}"); }
    }

    private async Task HandleAsync(TcpClient esys, CancellationToken ct)
    {
        var peer = (esys.Client.RemoteEndPoint as IPEndPoint)?.Address;
        // an welchem Alias-Ziel ist E-Sys angekommen?
        var target = (esys.Client.LocalEndPoint as IPEndPoint)?.Address ?? _ecu;
        _log?.Invoke($"Direktlink: Tester verbindet auf {target}:{_port} (von {peer}) -> tunnele zum Client");

        using (esys)
        {
            // Disables Nagle batching so small diagnostic frames go out at once; failing to set it
            // is ignored.
            try { esys.NoDelay = true; } catch { }
            TcpClient? ecu = null;
            try
            {
                // The tunnel targets the alias address the tester actually reached, on the same
                // port, with 8 s for each waiting step.
                ecu = await DirectLinkTunnel.OpenAsync(_clientHost, _clientCtlPort, target, _port, 8000, ct, _log);
                // A zero linger time makes disposing the socket send a reset instead of a normal
                // close, so the tester sees the refusal immediately.
                if (ecu == null) { try { esys.LingerState = new LingerOption(true, 0); } catch { } _log?.Invoke($"Direktlink: Tunnel zu {target} fehlgeschlagen -> E-Sys-Verbindung zurueckgesetzt"); return; }

                using (ecu)
                using (var es = esys.GetStream())
                using (var ts = ecu.GetStream())
                {
                    // Both pumps get the shared token, so Stop also reaches connections already
                    // running.
                    var t1 = TcpProxy.PumpAsync(es, ts, $"E-Sys > {target}", null, null, null, _onBytes, ct);
                    var t2 = TcpProxy.PumpAsync(ts, es, $"{target} > E-Sys", null, null, null, _onBytes, ct);
                    await Task.WhenAny(t1, t2);
                    // sobald eine Richtung endet, tearen wir im using-Block beide Streams ab.
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log?.Invoke($"Direktlink {target}: {ex.Message}"); }
            finally { _log?.Invoke($"Direktlink: Verbindung E-Sys <-> {target} beendet"); }
        }
    }
}

/// <summary>Client-seitig: Control-Port beim Client öffnen, Ziel(ECU:Port) anfordern, danach reiner
/// Stream.</summary>
public static class DirectLinkTunnel
{
    /// <summary>
    /// Returns a connected TcpClient only after the client has accepted the target, and the caller
    /// then owns it; on any failure the socket is closed and null is returned.
    /// </summary>
    public static async Task<TcpClient?> OpenAsync(IPAddress clientHost, int ctlPort, IPAddress ecu, int ecuPort,
                                                   int timeoutMs, CancellationToken ct, Action<string>? log = null)
    {
        string reason = "";
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            var connect = tcp.ConnectAsync(clientHost, ctlPort);
            // If the delay wins the race, or ct is cancelled (which completes the delay), the
            // client counts as unreachable.
            if (await Task.WhenAny(connect, Task.Delay(timeoutMs, ct)) != connect || !tcp.Connected)
            {
                reason = $"Client {clientHost}:{ctlPort} nicht erreichbar";
            }
            else
            {
                var s = tcp.GetStream();
                // The request is one newline-terminated UTF-8 text line; after a positive reply
                // the same socket carries raw bytes.
                var hdr = System.Text.Encoding.UTF8.GetBytes(DirectLinkProtocol.Header(ecu, ecuPort) + "\n");
                await s.WriteAsync(hdr, 0, hdr.Length, ct);

                // The reply gets its own timeoutMs budget, so opening can take up to twice
                // timeoutMs; a negative reply leaves the parser's reason for the log.
                var reply = await ReadLineAsync(s, timeoutMs, ct);
                if (reply == null) reason = "keine Antwort vom Client (Timeout)";
                else if (DirectLinkProtocol.TryParseReply(reply, out reason))
                {
                    log?.Invoke($"Direktlink-Tunnel {ecu}:{ecuPort} ueber {clientHost}: offen");
                    return tcp;
                }
            }
        }
        catch (Exception ex) { reason = ex.Message; }

        log?.Invoke($"Direktlink-Tunnel {ecu}:{ecuPort}: FEHLER {reason}");
        try { tcp.Close(); } catch { }
        return null;
    }

    /// <summary>Sendet EINE adressierte UDS-Anfrage über geöffneten Tunnel (tester→target) und liest die
    /// Antwort. Tunnel-Frame: 4 Bytes Länge | 2 Bytes ctrl(1) | [testerAddr][targetAddr][uds], analog
    /// DoIP-Payload-Typ 0x8001. Liefert die reine UDS-Antwort (ohne 2-Byte-Adress-Header) oder null.</summary>
    public static async Task<byte[]?> UdsAsync(NetworkStream s, byte tester, byte target, byte[] uds,
                                               int timeoutMs, CancellationToken ct)
    {
        // Example: uds {0x3E, 0x00} gives a 4-byte msg and a 10-byte frame starting 00 00 00 04 00
        // 01.
        var msg = new byte[2 + uds.Length];
        msg[0] = tester; msg[1] = target;
        uds.CopyTo(msg, 2);

        var frame = new byte[6 + msg.Length];
        int len = msg.Length;
        // Big-endian length counting only the address bytes plus UDS payload, not the 6-byte
        // header.
        frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
        frame[4] = 0; frame[5] = 1; // ctrl = UDS-Relay
        msg.CopyTo(frame, 6);
        await s.WriteAsync(frame, 0, frame.Length, ct);

        // One deadline covers every response frame, including repeated pending replies.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            var hdr = await ReadExactAsync(s, 6, end, ct);
            if (hdr == null) return null;
            int rlen = (hdr[0] << 24) | (hdr[1] << 16) | (hdr[2] << 8) | hdr[3];
            int ctrl = (hdr[4] << 8) | hdr[5];
            // A set top bit yields a negative length; bodies over 1 MiB are refused too, ending
            // the exchange.
            if (rlen < 0 || rlen > 1 << 20) return null;
            var body = await ReadExactAsync(s, rlen, end, ct);
            if (body == null) return null;
            // Frames with another ctrl value or fewer than 3 body bytes are skipped, and reading
            // continues until the deadline; the returned address bytes are not compared with
            // tester or target.
            if (ctrl == 1 && body.Length >= 3)
            {
                var answer = new byte[body.Length - 2];
                Array.Copy(body, 2, answer, 0, answer.Length);
                // "7F xx 78" = NRC 0x78 „Antwort folgt“; weiter warten auf die eigentliche Antwort.
                if (answer.Length >= 3 && answer[0] == Kwp2000.NegativeResponse && answer[2] == 0x78) continue;
                return answer;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the stream, which
    /// afterwards carries raw tunnel data. Returns null on timeout or end of stream; after 300
    /// bytes without a newline, or when the deadline passes between bytes, the text so far is
    /// returned trimmed.
    /// </summary>
    public static async Task<string?> ReadLineAsync(NetworkStream s, int timeoutMs, CancellationToken ct)
    {
        var buf = new byte[300];
        int n = 0;
        var one = new byte[1];
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (n < buf.Length && DateTime.UtcNow < end)
        {
            var rd = s.ReadAsync(one, 0, 1, ct);
            // Max(1, …) keeps the delay positive; a negative value would throw or, at -1, wait
            // forever.
            if (await Task.WhenAny(rd, Task.Delay(Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds), ct)) != rd) return null;
            if (rd.Result == 0) return null;
            if (one[0] == (byte)'\n') break;
            buf[n++] = one[0];
        }
        return System.Text.Encoding.UTF8.GetString(buf, 0, n).Trim();
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked; each read waits at most the
    /// time left until end. Returns null on deadline or end of stream, and an empty array at once
    /// when count is 0.
    /// </summary>
    private static async Task<byte[]?> ReadExactAsync(NetworkStream s, int count, DateTime end, CancellationToken ct)
    {
        var b = new byte[count];
        int got = 0;
        while (got < count)
        {
            int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0) return null;
            var rd = s.ReadAsync(b, got, count - got, ct);
            if (await Task.WhenAny(rd, Task.Delay(left, ct)) != rd) return null;
            int n = rd.Result;
            if (n <= 0) return null;
            got += n;
        }
        return b;
    }
}
