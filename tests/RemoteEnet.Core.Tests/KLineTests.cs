using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteEnet.Core.Tests;

public class KLineTests
{
    const byte Dme = 0x12;
    const string Vin = "WBAJA5C50KB000001";

    [Fact]
    public void FastInitThenReadsVin()
    {
        using var ecu = new FakeKLineEcu(req => req[0] switch
        {
            0x81 => Telegram(0xC1, 0xEF, 0x8F),
            0x1A => Telegram([0x5A, req[1], .. Encoding.ASCII.GetBytes(Vin)]),
            _ => Telegram(0x7F, req[0], 0x11),
        });
        using var sp = ecu.Open();
        Assert.True(KLine.FastInit(sp, Dme));
        Assert.Equal(Vin, Kwp2000.ParseVin(KLine.Read(sp, Dme, Kwp2000.ReadEcuId(0x90))));
    }

    [Fact]
    public void BmwFastRejectsBadChecksumAndWaitsWhilePending()
    {
        using var ecu = new FakeKLineEcu(req => req[1] == 1
            ? [.. Telegram(0x7F, 0x21, 0x78), .. Telegram(0x61, 0x01, 0x42)]
            : [.. Telegram(0x61, 0x02, 0x42)[..^1], 0x00]);
        using var sp = ecu.Open();
        Assert.Null(KLine.Read(sp, Dme, Kwp2000.ReadLocalId(0x02)));
        Assert.Equal(new byte[] { 0x61, 0x01, 0x42 }, KLine.Read(sp, Dme, Kwp2000.ReadLocalId(0x01)));
    }

    [Fact]
    public void FtdiLatencyHandsPortToHostSetter()
    {
        string? port = null;
        FtdiLatency.Setter = p => port = p;
        FtdiLatency.TrySetLow("COM4");
        Assert.Equal("COM4", port);
        FtdiLatency.Setter = _ => throw new IOException("kein FTDI");
        FtdiLatency.TrySetLow("COM4");
        FtdiLatency.Setter = null;
    }

    /// <summary>Antwort-Telegramm der DME an den Tester F1.</summary>
    static byte[] Telegram(params byte[] data)
    {
        byte[] f = [(byte)(0x80 | data.Length), 0xF1, Dme, .. data];
        return [.. f, (byte)f.Sum(b => b)];
    }

    /// <summary>Pseudo-Terminal als K-Line: die Gegenseite ist eine Schein-ECU, die jedes Telegramm wie ein
    /// K+DCAN-Adapter zurückspiegelt und dann beantwortet.</summary>
    sealed class FakeKLineEcu : IDisposable
    {
        [DllImport("libc")] static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")] static extern IntPtr ttyname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int _master, _slave;

        public FakeKLineEcu(Func<byte[], byte[]> answer)
        {
            Assert.Equal(0, openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            new Thread(() => Serve(answer)) { IsBackground = true }.Start();
        }

        public SerialPort Open()
        {
            var sp = new SerialPort(Marshal.PtrToStringAnsi(ttyname(_slave))!);
            sp.Open();
            return sp;
        }

        void Serve(Func<byte[], byte[]> answer)
        {
            while (ReadFd(3) is { } head)
            {
                var req = head.Concat(ReadFd((head[0] & 0x3F) + 1) ?? []).ToArray();
                var reply = answer(req[3..^1]);
                byte[] echoAndReply = [.. req, .. reply];
                write(_master, echoAndReply, echoAndReply.Length);
            }
        }

        byte[]? ReadFd(int count)
        {
            var b = new byte[count];
            for (int got = 0; got < count;)
            {
                var one = new byte[count - got];
                nint n = read(_master, one, one.Length);
                if (n <= 0) return null;
                Array.Copy(one, 0, b, got, n);
                got += (int)n;
            }
            return b;
        }

        public void Dispose() { close(_slave); close(_master); }
    }
}
