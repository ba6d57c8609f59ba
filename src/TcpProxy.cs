namespace RemoteEnet.Core;

/// <summary>
/// Kopiert einen Stream blockweise in einen anderen, bis EOF, Verbindungsabbruch oder Abbruch. Auf Port 6801
/// werden die Bytes zusätzlich als HSFZ-Frames gelesen (4 Byte Länge, 2 Byte Control, Payload
/// [src][dst][uds]); das Weiterleiten wartet nie auf einen vollständigen Frame.
/// </summary>
public static class TcpProxy
{
    public static async Task PumpAsync(Stream src, Stream dst, string label, Action<string>? log = null, Action? onEnd = null,
        Action<string>? trace = null, Action<int>? onBytes = null, CancellationToken ct = default, int port = 0,
        Action<byte>? onReqService = null, Action<string>? onCapture = null, Func<bool>? dumpEnabled = null,
        Action? onFrame = null, Action<byte, byte[]>? onReq = null, Action<byte, byte[]>? onResp = null)
    {
        var buf = new byte[16384];
        List<byte>? hsfz = port == 6801 ? new() : null;   // noch unvollständige HSFZ-Bytes
        try
        {
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                onBytes?.Invoke(n);
                trace?.Invoke($"{label}: {n} B");
                if (hsfz == null) continue;
                hsfz.AddRange(buf.AsSpan(0, n));
                while (hsfz.Count >= 6)
                {
                    int len = (hsfz[0] << 24) | (hsfz[1] << 16) | (hsfz[2] << 8) | hsfz[3];
                    if (len < 0 || len > 1 << 20) { hsfz = null; break; }   // kein HSFZ: nur noch kopieren
                    if (hsfz.Count < 6 + len) break;
                    int ctrl = (hsfz[4] << 8) | hsfz[5];
                    var payload = hsfz.GetRange(6, len).ToArray();
                    hsfz.RemoveRange(0, 6 + len);
                    if (ctrl != 1 || payload.Length < 3) continue;
                    var uds = payload[2..];
                    onFrame?.Invoke();
                    onReqService?.Invoke(uds[0]);
                    onReq?.Invoke(payload[1], uds);
                    onResp?.Invoke(payload[0], uds);
                    if (dumpEnabled?.Invoke() == true) onCapture?.Invoke($"{label}: {Convert.ToHexString(payload)}");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { log?.Invoke($"{label}: {e.Message}"); }
        finally { onEnd?.Invoke(); }
    }
}
