using System.Text;

namespace RemoteEnet.Core;

/// <summary>Dekodiert Fahrzeugdaten: Typ-Kürzel aus der VIN, Baureihe/Produktionsname aus der
/// eingebetteten Typ-Code-Tabelle (typcodes.csv) und I-Stufen aus den Antwortbytes.</summary>
public static class VehicleDecoder
{
    /// <summary>
    /// Year2 is 0–99 for parsed entries, so FullYear is 2000–2099. Example: Year2 21, Month 3 gives
    /// MonthYear "03/2021" and Key 202103.
    /// </summary>
    public readonly record struct IStufe(string Prefix, int Year2, int Month, int Serial)
    {
        public int FullYear => 2000 + Year2;
        public string Text => $"{Prefix}-{Year2:00}-{Month:00}-{Serial}";
        public string MonthYear => $"{Month:00}/{FullYear}";                        // Bau-/Stufendatum MM/YYYY
        /// <summary>
        /// Orders by year, then month; the serial is not part of the key, so entries from the same
        /// month compare equal.
        /// </summary>
        public int Key => FullYear * 100 + Month;                                    // Sortierschlüssel
    }

    /// <summary>4-stelliges Typ-Kürzel = VIN-Stellen 4–7 (1-basiert), sonst leer.</summary>
    public static string Typschluessel(string vin)
        => vin.Length < 7 ? "" : vin.Substring(3, 4);

    // Typ-Code → (Baureihe, Produktionsname), beim ersten Zugriff aus der eingebetteten CSV geladen.
    static Dictionary<string, (string Series, string Production)>? _map;

    static Dictionary<string, (string Series, string Production)> Map => _map ??= BuildMap();

    static Dictionary<string, (string Series, string Production)> BuildMap()
    {
        var m = new Dictionary<string, (string Series, string Production)>(StringComparer.OrdinalIgnoreCase);
        // A missing resource gives an empty map; a read error keeps the lines added so far.
        // Unmatched codes then return "unbekannt".
        try
        {
            using var stream = typeof(VehicleDecoder).Assembly.GetManifestResourceStream("typcodes.csv");
            if (stream is not null)
            {
                using var reader = new System.IO.StreamReader(stream);
                string? line;
                while ((line = reader.ReadLine()) is not null) AddLine(m, line);
            }
        }
        catch { }
        return m;
    }

    static void AddLine(Dictionary<string, (string Series, string Production)> m, string raw)
    {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        // Either ';' or ',' separates fields, and the limit of 3 keeps later separators in the
        // production name: "ABCD;X;Y, Z" gives "Y, Z".
        var parts = line.Split(new[] { ';', ',' }, 3);
        if (parts.Length < 3) return;
        var typ = parts[0].Trim();
        // Keys compare case-insensitively, and a later line with the same code overwrites the
        // earlier one.
        m[typ] = (parts[1].Trim(), parts[2].Trim());
    }

    /// <summary>Verwirft die geladene Tabelle; der nächste Zugriff lädt sie neu.</summary>
    public static void ReloadModelMap()
    {
        // The next Map access rebuilds the table from the embedded resource.
        _map = null;
    }

    /// <summary>Baureihe/Produktionsname je 4-stelligem Typ-Kürzel aus der eingebetteten CSV;
    /// unbekannt/fehlend → "unbekannt".</summary>
    public static (string ModelCode, string ModelName) LookupModel(string typschluessel)
    {
        if (!Map.TryGetValue(typschluessel, out var entry)) return ("unbekannt", "unbekannt");
        return (entry.Series, entry.Production);          // (ModelCode = Baureihe, ModelName = Produktionsname)
    }

    /// <summary>I-Stufe-Einträge in 8-Byte-Blöcken: 4 Byte Präfix (erstes Zeichen Buchstabe, Rest druckbares ASCII),
    /// Jahr 2-stellig (2000+), Monat 1–12, Seriennummer (16 Bit, Big-Endian). Ende beim ersten ungültigen Eintrag.</summary>
    public static List<IStufe> ParseIStufen(byte[] after100b)
    {
        var stufen = new List<IStufe>();
        // Trailing bytes that do not fill an 8-byte block are ignored; an empty array gives an
        // empty list.
        for (int i = 0; i + 8 <= after100b.Length; i += 8)
        {
            var prefix = after100b.AsSpan(i, 4);
            bool prefixOk = char.IsLetter((char)prefix[0]) && prefix[1] >= 32 && prefix[1] < 127 && prefix[2] >= 32 && prefix[2] < 127 && prefix[3] >= 32 && prefix[3] < 127;
            // Big-endian serial: bytes 0x12, 0x34 give 4660.
            int year = after100b[i + 4], month = after100b[i + 5], serial = (after100b[i + 6] << 8) | after100b[i + 7];
            // Parsing stops at the first invalid block, so valid blocks after it are never read.
            if (!prefixOk || month is < 1 or > 12 || year > 99) break;
            stufen.Add(new IStufe(Encoding.ASCII.GetString(prefix), year, month, serial));
        }
        return stufen;
    }

    /// <summary>Vollständiger Dekode: VIN, Typ-Kürzel (Stellen 4–7), Modell, I-Stufen.</summary>
    public static VehicleInfo Decode(string vin, byte[] after100b)
    {
        var typ = Typschluessel(vin);
        var (code, name) = LookupModel(typ);
        var stufen = ParseIStufen(after100b);
        // "—" stays when no I-Stufe could be parsed.
        string baudatum = "—", istufeWerk = "—", istufe = "—";
        if (stufen.Count > 0)
        {
            // When keys tie, MinBy and MaxBy return the first such entry in list order.
            var oldest = stufen.MinBy(s => s.Key)!;
            var newest = stufen.MaxBy(s => s.Key)!;
            baudatum = oldest.MonthYear; istufeWerk = oldest.Text; istufe = newest.Text;
        }
        return new VehicleInfo(vin, typ, code, name, baudatum, istufeWerk, istufe);
    }
}
