using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core;

/// <summary>
/// Http-Rueckkanal: verbindet sich mit dem Steuerport des Clients, meldet sich mit dem Http-Join-Kopf an
/// und verbindet den Kanal danach mit dem E-Sys Http-Server (Jetty, Port 8888). Optional wird die Verbindung
/// zu Jetty an die ECU-IP gebunden, damit Jetty sie als von der ECU kommend sieht.
/// </summary>
public static class HttpJoinOperator
{
    public static async Task JoinAsync(IPAddress clientHost, int ctlPort, int id, IPAddress jetty,
                                       CancellationToken ct, Action<string>? log = null,
                                       Action<int>? onBytes = null, IPAddress? ecuIp = null)
    {
        var tun = new TcpClient { NoDelay = true };
        NetworkStream? ts = null;
        TcpClient? ecu = null;
        NetworkStream? ls = null;
        try
        {
            var connectTask = tun.ConnectAsync(clientHost, ctlPort);
            // A cancelled ct also ends this wait, which then takes the unreachable path without
            // throwing.
            if (await Task.WhenAny(connectTask, Task.Delay(8000, ct)) != connectTask || !tun.Connected)
            {
                log?.Invoke($"HTTP-Rueckkanal #{id}: Client {clientHost}:{ctlPort} nicht erreichbar");
                return;
            }
            ts = tun.GetStream();

            // Newline-terminated, because the reply is read line by line.
            var hdr = System.Text.Encoding.UTF8.GetBytes(HttpJoinProtocol.Header(id) + "\n");
            await ts.WriteAsync(hdr, 0, hdr.Length, ct);
            var reply = await DirectLinkTunnel.ReadLineAsync(ts, 8000, ct);
            if (reply == null) { log?.Invoke($"HTTP-Rueckkanal #{id}: keine Antwort vom Client"); return; }
            if (!DirectLinkProtocol.TryParseReply(reply, out var err))
            { log?.Invoke($"HTTP-Rueckkanal #{id}: {err}"); return; }

            // ECU als Client-IP: ohne Bind liefert Jetty evtl. nur 0 Byte.
            var bind = "";
            if (ecuIp != null)
            {
                try
                {
                    // Port 0 lets the OS choose the local port. Binding fails if ecuIp is not a
                    // local address, and then an unbound client is used.
                    ecu = new TcpClient(new IPEndPoint(ecuIp, 0));
                    bind = $" als {ecuIp}";
                }
                catch (Exception bindEx)
                {
                    log?.Invoke($"HTTP-Rueckkanal #{id}: Bind an ECU-IP {ecuIp} nicht moeglich ({bindEx.Message}) -> ohne (Jetty liefert dann evtl. 0 Byte)");
                    ecu = null;
                }
            }
            ecu ??= new TcpClient();

            ecu.NoDelay = true;
            var jettyTask = ecu.ConnectAsync(jetty, 8888);
            if (await Task.WhenAny(jettyTask, Task.Delay(5000, ct)) != jettyTask || !ecu.Connected)
            {
                log?.Invoke($"HTTP-Rueckkanal #{id}: E-Sys Http-Server {jetty}:8888 nicht erreichbar (Http-Update in E-Sys aktiv? Firewall fuer E-Sys/Java?)");
                return;
            }
            log?.Invoke($"HTTP-Rueckkanal #{id}: ECU <-> Jetty {jetty}:8888 offen{bind}");

            using (ls = ecu.GetStream())
            {
                var jettyClient = ecu;
                var a = Task.Run(async () => // HTTP-Client -> Jetty
                {
                    // Shutting down only the send side passes end of stream on to Jetty while the
                    // reply direction can still deliver.
                    try { await TcpProxy.PumpAsync(ts, ls, $"HTTP #{id} > Jetty", onBytes: onBytes, ct: ct); }
                    finally { try { jettyClient.Client.Shutdown(SocketShutdown.Send); } catch { } }
                }, ct);
                var b = Task.Run(async () => // Jetty -> HTTP-Client
                {
                    // Half-closes toward the client when Jetty is done, so the client sees end of
                    // stream.
                    try { await TcpProxy.PumpAsync(ls, ts, $"Jetty > HTTP #{id}", onBytes: onBytes, ct: ct); }
                    finally { try { tun.Client.Shutdown(SocketShutdown.Send); } catch { } }
                }, ct);
                // Waits until one direction ends first; the other direction then gets up to 60 s
                // to drain before both sockets are closed.
                await Task.WhenAny(a, b);
                await Task.WhenAny(Task.WhenAll(a, b), Task.Delay(60000, ct));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            log?.Invoke($"HTTP-Rueckkanal #{id}: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early returns.
            try { ecu?.Close(); } catch { }
            try { tun.Close(); } catch { }
            log?.Invoke($"HTTP-Rueckkanal #{id} beendet");
        }
    }
}
