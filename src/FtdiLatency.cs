using System;

namespace RemoteEnet.Core;

/// <summary>
/// Setzt die FTDI-USB-Latenz des K+DCAN-Adapters niedrig. Die eigentliche Umsetzung liefert die
/// Host-App über <see cref="Setter"/>; ist keiner gesetzt, passiert nichts. Fehler werden ignoriert.
/// </summary>
public static class FtdiLatency
{
    public static Action<string>? Setter;

    /// <param name="comPort">etwa "COM4"</param>
    public static void TrySetLow(string comPort)
    {
        // Without a setter this does nothing; setter errors are swallowed so a failure never stops
        // the caller.
        try { Setter?.Invoke(comPort); } catch { }
    }
}
