namespace RemoteEnet.Core;

/// <summary>
/// BMW-FAST (KWP2000 auf der K-Line): Format-Byte 0x80|Länge (über 63: 0x80 und ein Längenbyte), Ziel, Quelle F1,
/// Daten, Prüfsumme (Summe aller Bytes). Ein Adapter mit Echo liefert das eigene Telegramm zuerst zurück.
/// </summary>
public static class BmwFast
{
    const byte Tester = 0xF1;

    public static byte[]? Transceive(Stream s, byte ecu, byte[] request, bool echoesOwnLink = false, int responseTimeoutMs = 1000)
    {
        try
        {
            var frame = new List<byte> { (byte)(0x80 | (request.Length > 63 ? 0 : request.Length)), ecu, Tester };
            if (request.Length > 63) frame.Add((byte)request.Length);
            frame.AddRange(request);
            frame.Add(Checksum(frame));
            s.Write(frame.ToArray(), 0, frame.Count);
            s.Flush();

            var end = DateTime.UtcNow.AddMilliseconds(responseTimeoutMs);
            if (echoesOwnLink) ReadExact(s, frame.Count, end);
            while (true)
            {
                var answer = new List<byte>(ReadExact(s, 3, end));
                int len = answer[0] & 0x3F;
                if (len == 0) { answer.AddRange(ReadExact(s, 1, end)); len = answer[3]; }
                int head = answer.Count;
                answer.AddRange(ReadExact(s, len + 1, end));
                if (Checksum(answer.Take(answer.Count - 1)) != answer[^1]) return null;
                var data = answer.GetRange(head, len).ToArray();
                // "7F xx 78" = Antwort folgt: auf das nächste Telegramm warten
                if (data.Length >= 3 && data[0] == Kwp2000.NegativeResponse && data[2] == 0x78)
                {
                    end = DateTime.UtcNow.AddMilliseconds(responseTimeoutMs);
                    continue;
                }
                return data;
            }
        }
        catch { return null; }
    }

    static byte Checksum(IEnumerable<byte> bytes) => (byte)bytes.Sum(b => b);

    static byte[] ReadExact(Stream s, int count, DateTime end)
    {
        var b = new byte[count];
        for (int got = 0; got < count;)
        {
            int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0) throw new TimeoutException();
            if (s.CanTimeout) s.ReadTimeout = left;
            int n = s.Read(b, got, count - got);
            if (n <= 0) throw new EndOfStreamException();
            got += n;
        }
        return b;
    }
}
