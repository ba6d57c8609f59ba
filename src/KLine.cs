/*
 * Wakes an ECU on a serial K-line and exchanges KWP2000 messages with it through BmwFast, telling
 * it the adapter echoes its own transmissions. FastInit sets the baud rate, clears buffers, drives
 * the line low with a break for 25 ms and high for 25 ms, then sends StartCommunication. Read and
 * TesterPresent reuse the same port stream.
 */
using System.IO.Ports;

namespace RemoteEnet.Core
{
    /// <summary>
    /// ISO 14230 wake-up "fast-init" on a serial K-line: 25ms low / 25ms high, then
    /// StartCommunication; the adapter's echo is stripped by the shared BMW-FAST layer.
    /// </summary>
    public static class KLine
    {
        public const int DefaultBaud = 10400;

        public static bool FastInit(SerialPort sp, byte ecu, int baud = DefaultBaud, byte tester = 0xF1)
        {
            try
            {
                sp.BaudRate = baud;
                // Discard failures are swallowed so they cannot abort the wake-up.
                try { sp.DiscardInBuffer(); sp.DiscardOutBuffer(); } catch { }
                System.Threading.Thread.Sleep(60);
                sp.BreakState = true; System.Threading.Thread.Sleep(25);
                sp.BreakState = false; System.Threading.Thread.Sleep(25);
                // 0x81 is StartCommunication; a positive reply echoes it with bit 0x40 set, giving
                // 0xC1.
                var r = BmwFast.Transceive(sp.BaseStream, ecu, new byte[] { 0x81 }, echoesOwnLink: true, responseTimeoutMs: 600);
                return r != null && r.Length >= 1 && r[0] == 0xC1;
            }
            catch { return false; }
        }

        public static byte[] Read(SerialPort sp, byte ecu, byte[] request, int timeoutMs = 1000) =>
            BmwFast.Transceive(sp.BaseStream, ecu, request, echoesOwnLink: true, responseTimeoutMs: timeoutMs);

        /// <summary>
        /// Sends the no-response variant and ignores whatever comes back within 500 ms.
        /// </summary>
        public static void TesterPresent(SerialPort sp, byte ecu) =>
            BmwFast.Transceive(sp.BaseStream, ecu, Kwp2000.Tester(), echoesOwnLink: true, responseTimeoutMs: 500);
    }
}
