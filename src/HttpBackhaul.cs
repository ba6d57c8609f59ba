/*
 * Accepts TCP connections on port 8888 of a given address and parks each one under a sequential id
 * until a second connection claims it through HandleJoinAsync, then relays bytes both ways between
 * the two sockets. Start spawns AcceptLoop, which hands every accepted client to HandleEcuAsync;
 * that method registers a Pending entry whose completion source HandleJoinAsync completes with the
 * joining client. The first block in each direction is logged by PumpFirstLineAsync before
 * TcpProxy.PumpAsync relays the rest. Stop cancels the shared token, stops the listener and closes
 * the clients still registered.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteEnet.Core;

/// <summary>
/// HTTP-Rückkanal: lauscht auf PC:8888 auf eingehende Verbindungen von Steuergeräten,
/// wartet bis zu <see cref="JoinTimeoutMs"/> darauf, dass ein Operator die Verbindung per
/// Join übernimmt, und leitet danach die Bytes in beide Richtungen unverändert durch.
/// Die erste Nachricht jeder Richtung wird protokolliert.
/// </summary>
public sealed class HttpBackhaul
{
    public Action<string>? Log;

    /// <summary>Eine ECU hat sich verbunden (Verbindungs-Id, Absenderadresse).</summary>
    public Action<int, IPAddress>? OnConnect;

    /// <summary>Anzahl übertragener Bytes je Block.</summary>
    public Action<int>? OnBytes;

    /// <summary>Trace-Ausgabe des Byte-Transfers.</summary>
    public Action<string>? Trace;

    /// <summary>Aktivität auf der Verbindung.</summary>
    public Action? OnActivity;

    /// <summary>
    /// How long a parked connection waits for a join before it is reset; the log divides it by
    /// 1000, so it reports 10 s.
    /// </summary>
    public const int JoinTimeoutMs = 10_000;

    TcpListener? _listener;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Source of connection ids; Interlocked.Increment hands out 1, 2, 3 and so on.
    /// </summary>
    int _seq;
    /// <summary>
    /// Counts joined connections that are relaying: incremented after a join, decremented in
    /// HandleEcuAsync's finally only when a join happened.
    /// </summary>
    int _active;
    /// <summary>
    /// Entries stay here until HandleEcuAsync ends, both while waiting and while relaying;
    /// HandleJoinAsync looks ids up here.
    /// </summary>
    readonly ConcurrentDictionary<int, Pending> _pending = new();

    public int ActiveStreams => _active;
    public IPAddress? Bound { get; private set; }

    /// <summary>Startet den Rückkanal auf der angegebenen Adresse.</summary>
    public bool Start(IPAddress enet)
    {
        // Stopping first means a repeated Start replaces the old listener and token instead of
        // running two accept loops.
        Stop();
        try
        {
            _listener = new TcpListener(enet, 8888);
            _listener.Start();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"HTTP-Rueckkanal: Listener {enet}:8888 nicht startbar ({ex.Message})");
            _listener = null;
            return false;
        }
        Bound = enet;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoop(_cts.Token));
        Log?.Invoke($"HTTP-Rueckkanal: bereit auf {enet}:8888 (E-Sys Http-Update)");
        return true;
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null; _cts = null; Bound = null;
        // Closes the ECU client of every entry still present, including connections that are
        // relaying, so their handlers end in their finally blocks.
        foreach (var p in _pending.Values) { try { p.Ecu.Close(); } catch { } }
        _pending.Clear();
    }

    async Task AcceptLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var ecu = await _listener!.AcceptTcpClientAsync(ct);
                // Each connection gets its own task so the loop can accept the next one right
                // away.
                _ = Task.Run(() => HandleEcuAsync(ecu, ct), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) Log?.Invoke("HTTP-Rueckkanal: " + ex.Message); }
    }

    async Task HandleEcuAsync(TcpClient ecu, CancellationToken ct)
    {
        IPAddress? from = (ecu.Client.RemoteEndPoint as IPEndPoint)?.Address;
        int id = Interlocked.Increment(ref _seq);
        var pending = new Pending { Ecu = ecu };
        // Registered before OnConnect fires, so a join started in reaction to that event finds the
        // id.
        _pending[id] = pending;
        Log?.Invoke($"HTTP-Rueckkanal: ECU {from} verbindet auf :8888 (#{id}) -> warte auf Operator");
        try { ecu.NoDelay = true; } catch { }

        OnConnect?.Invoke(id, from!);

        TcpClient? op = null;
        try
        {
            // If ct is cancelled, the delay task completes as cancelled without throwing, so that
            // case takes the same reset path as a timeout.
            var done = await Task.WhenAny(pending.Join.Task, Task.Delay(JoinTimeoutMs, ct));
            if (done != pending.Join.Task)
            {
                // Kein Operator: Verbindung beim Schließen hart zurücksetzen.
                try { ecu.LingerState = new LingerOption(true, 0); } catch { }
                Log?.Invoke($"HTTP-Rueckkanal #{id}: kein Operator innerhalb {JoinTimeoutMs / 1000} s -> ECU-Verbindung zurueckgesetzt");
                return;
            }
            // Result does not block here because WhenAny just returned this completed task.
            op = pending.Join.Task.Result;
            Interlocked.Increment(ref _active);
            Log?.Invoke($"HTTP-Rueckkanal #{id}: Operator da, Transfer ECU {from} <-> Jetty laeuft");
            // Disposing the joined client when the handler exits closes it; the ECU client is
            // closed in the finally block.
            using var ownedOp = op;
            using var es = ecu.GetStream();
            using var os = op.GetStream();
            var up = Task.Run(async () =>
            {
                try
                {
                    await PumpFirstLineAsync(es, os, $"HTTP #{id} ECU-Request", OnBytes, ct);
                    await TcpProxy.PumpAsync(es, os, $"ECU {from} > HTTP", null, null,
                        Trace, OnBytes, ct);
                }
                finally
                {
                    // Half-closing the send side tells the peer the request is complete while the
                    // reply can still flow back.
                    try { op.Client.Shutdown(SocketShutdown.Send); } catch { }
                }
            }, ct);
            var down = Task.Run(async () =>
            {
                try
                {
                    await PumpFirstLineAsync(os, es, $"HTTP #{id} Jetty-Antwort", OnBytes, ct);
                    await TcpProxy.PumpAsync(os, es, $"HTTP > ECU {from}", null, null,
                        Trace, n => { OnBytes?.Invoke(n); OnActivity?.Invoke(); }, ct);
                }
                finally
                {
                    try { ecu.Client.Shutdown(SocketShutdown.Send); } catch { }
                }
            }, ct);
            // Once either direction finishes, the other gets at most 60 s more before the streams
            // are disposed.
            await Task.WhenAny(up, down);
            await Task.WhenAny(Task.WhenAll(up, down), Task.Delay(60_000, ct));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke($"HTTP-Rueckkanal #{id}: {ex.Message}"); }
        finally
        {
            if (op is not null) Interlocked.Decrement(ref _active);
            _pending.TryRemove(id, out _);
            try { ecu.Close(); } catch { }
            Log?.Invoke($"HTTP-Rueckkanal #{id} geschlossen");
        }
    }

    /// <summary>Leitet den ersten empfangenen Block weiter und protokolliert dessen erste Zeile
    /// sowie bei kleinen Blöcken den vollständigen Inhalt.</summary>
    async Task PumpFirstLineAsync(NetworkStream src, NetworkStream dst, string what, Action<int>? onBytes,
        CancellationToken ct)
    {
        var buf = new byte[16384];
        // Only a single read is made, so the first line is taken from whatever arrived in that
        // block, up to 16384 bytes.
        int n = await src.ReadAsync(buf, 0, buf.Length, ct);
        if (n <= 0) { Log?.Invoke(what + ": EOF ohne Daten"); return; }
        await dst.WriteAsync(buf, 0, n, ct);
        try { onBytes?.Invoke(n); } catch { }
        // Stops at the first CR or LF or after 200 bytes; for "GET /x HTTP/1.1\r\n", e ends at 15.
        int e = 0; while (e < n && buf[e] != (byte)'\n' && buf[e] != (byte)'\r' && e < 200) e++;
        Log?.Invoke($"{what}: {Encoding.ASCII.GetString(buf, 0, e)} ({n} B)");
        // Blocks of up to 1200 bytes are logged whole, with CR shown as \r, LF as "\n " and other
        // bytes outside 32–126 as '.'.
        if (n <= 1200) { var fl = new StringBuilder(n + 32); for (int i = 0; i < n; i++) { var b = buf[i]; fl.Append(b == (byte)'\r' ? "\\r" : b == (byte)'\n' ? "\\n " : b < 32 || b > 126 ? "." : ((char)b).ToString()); } Log?.Invoke($"{what} (voll): {fl}"); }
    }

    /// <summary>Verbindet eine Operator-Verbindung mit der wartenden ECU-Verbindung <paramref name="id"/>.</summary>
    public async Task HandleJoinAsync(TcpClient op, int id, CancellationToken ct)
    {
        var s = op.GetStream();
        // An id that is unknown or already joined is refused, so a running transfer cannot be
        // taken over by a second join.
        if (!_pending.TryGetValue(id, out var pending) || pending.Join.Task.IsCompleted)
        {
            var no = Encoding.UTF8.GetBytes(DirectLinkProtocol.Fail($"httpconn #{id} unbekannt oder abgelaufen") + "\n");
            try { await s.WriteAsync(no, 0, no.Length, ct); } catch { }
            try { op.Close(); } catch { }
            return;
        }
        var ok = Encoding.UTF8.GetBytes(DirectLinkProtocol.Ok() + "\n");
        try
        {
            op.NoDelay = true;
            await s.WriteAsync(ok, 0, ok.Length, ct);
        }
        catch { try { op.Close(); } catch { } return; }
        // TrySetResult fails if another join completed the source first; this client is then
        // closed.
        if (!pending.Join.TrySetResult(op)) { try { op.Close(); } catch { } }
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps HandleEcuAsync's continuation from running inline
    /// inside TrySetResult on the joining task.
    /// </summary>
    sealed class Pending
    {
        public TcpClient Ecu = default!;
        public TaskCompletionSource<TcpClient> Join = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
