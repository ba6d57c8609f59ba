/*
 * Turns any message object into a tree of plain values (null, scalars, byte arrays, lists and
 * name-to-value dictionaries) and serializes that tree with System.Text.Json. Json and JsonBytes
 * both go through ToPlain, so text and UTF-8 output share one shape.
 */
using System.Reflection;
using System.Text.Json;

namespace RemoteEnet.Core;

/// <summary>JSON-Form der Nachrichten (fuer Log/Artefakt).</summary>
public static class Wire
{
    public static string Json(object msg) => JsonSerializer.Serialize(ToPlain(msg));

    public static byte[] JsonBytes(object msg) =>
        JsonSerializer.SerializeToUtf8Bytes(ToPlain(msg));

    public static object? ToPlain(object? o)
    {
        if (o is null) return null;
        var t = o.GetType();
        // Strings are IEnumerable of char, so this check must come before the enumerable branch or
        // a string would come out as a list of characters.
        if (o is string || t.IsPrimitive || t.IsEnum || o is decimal || o is DateTime) return o;
        // Returned as is, so System.Text.Json writes it as one Base64 string, not as a list of
        // numbers.
        if (o is byte[] b) return b;                                // nie ueber die reflective Projektion
        if (o is System.Collections.IEnumerable en)
        {
            // Enumerables werden als Elementliste ausgegeben, nicht ueber ihre Properties.
            var list = new List<object?>();
            foreach (var x in en) list.Add(ToPlain(x));
            return list;
        }
        var d = new Dictionary<string, object?>();
        // Only readable, non-indexed public instance properties are emitted; fields are left out.
        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.CanRead && p.GetIndexParameters().Length == 0)
                d[p.Name] = ToPlain(p.GetValue(o));
        return d;
    }
}
