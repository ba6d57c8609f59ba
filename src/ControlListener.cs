using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core;

/// <summary>
/// Steuerport des Clients (<see cref="Announcer.ControlPort"/>): liest die Kopfzeile des Operators und übergibt
/// die Verbindung an den Direktlink ("direct ip port") oder an den HTTP-Rückkanal ("httpconn id").
/// </summary>
public sealed class ControlListener
{
    readonly DirectLinkClient _direct;
    readonly HttpBackhaul _http;
    readonly Action<string>? _log;
    TcpListener? _listener;
    CancellationTokenSource? _cts;

    public ControlListener(DirectLinkClient direct, HttpBackhaul http, Action<string>? log = null)
    {
        _direct = direct; _http = http; _log = log;
    }

    public bool Start(IPAddress bind, int port)
    {
        Stop();
        try
        {
            _listener = new TcpListener(bind, port);
            _listener.Start();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"Steuerport: Listener {bind}:{port} nicht startbar ({ex.Message})");
            _listener = null;
            return false;
        }
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoop(_cts.Token));
        _log?.Invoke($"Steuerport: bereit auf {bind}:{port}");
        return true;
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null; _cts = null;
    }

    async Task AcceptLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var op = await _listener!.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => HandleAsync(op, ct), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) _log?.Invoke("Steuerport: " + ex.Message); }
    }

    async Task HandleAsync(TcpClient op, CancellationToken ct)
    {
        try
        {
            var s = op.GetStream();
            var line = await DirectLinkTunnel.ReadLineAsync(s, 8000, ct) ?? "";
            if (DirectLinkProtocol.TryParseHeader(line, out var ecu, out var port)) { await _direct.HandleAsync(op, ecu, port, ct); return; }
            if (HttpJoinProtocol.TryParseHeader(line, out var id)) { await _http.HandleJoinAsync(op, id, ct); return; }
            _log?.Invoke($"Steuerport: unbekannter Kopf '{line}' von {(op.Client.RemoteEndPoint as IPEndPoint)?.Address}");
            await DirectLinkClient.WriteLine(s, DirectLinkProtocol.Fail($"unbekannter Kopf '{line}'"), ct);
        }
        catch (Exception ex) { if (!ct.IsCancellationRequested) _log?.Invoke("Steuerport: " + ex.Message); }
        op.Close();
    }
}
