/*
 * Serializes instructions back into content stream bytes, one instruction per line: its operands,
 * each followed by a space, then the operator and LF. Inline images are written as "BI", their
 * key/value pairs, " ID ", the raw data and "EI". SchreibeWert writes values recursively. Strings
 * are always written in hex form, and name characters outside a safe printable set are escaped as
 * "#xx".
 */
using System.Text;

namespace DraveRa.Kern.Inhalt;

public static class Inhaltsschreiber
{
    public static byte[] Schreibe(IEnumerable<Anweisung> anweisungen)
    {
        using var mem = new MemoryStream();
        foreach (var a in anweisungen) Schreibe(mem, a);
        return mem.ToArray();
    }

    public static void Schreibe(Stream aus, Anweisung a)
    {
        if (a.Bild is { } bild)
        {
            Ascii(aus, "BI");
            foreach (var (schlüssel, wert) in bild.Eintraege.Eintraege)
            {
                aus.WriteByte(32);
                SchreibeWert(aus, schlüssel);
                aus.WriteByte(32);
                SchreibeWert(aus, wert);
            }
            // The single space after "ID" and the LF before "EI" match the one whitespace byte
            // that the reader skips on each side, so the data comes back unchanged.
            Ascii(aus, " ID ");
            aus.Write(bild.Daten);
            Ascii(aus, "\nEI\n");
            return;
        }
        foreach (var o in a.Operanden)
        {
            SchreibeWert(aus, o);
            aus.WriteByte(32);
        }
        Ascii(aus, a.Op);
        aus.WriteByte(10);
    }

    private static void Ascii(Stream aus, string s) => aus.Write(Encoding.ASCII.GetBytes(s));

    public static void SchreibeWert(Stream aus, Wert w)
    {
        switch (w)
        {
            case Zahl z: Ascii(aus, z.Text); break;
            case Name n:
                aus.WriteByte((byte)'/');
                foreach (char ch in n.N)
                {
                    // Only the low byte of each char is written, which matches the Latin-1 chars
                    // the reader produces.
                    int c = ch & 0xFF;
                    // Printable ASCII is written raw except "#", "%", parentheses, "/", angle
                    // brackets, square brackets and braces. For example, a space becomes "#20".
                    bool roh = c is >= 33 and <= 126
                               && c is not (35 or 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125);
                    if (roh) aus.WriteByte((byte)c); else Ascii(aus, "#" + c.ToString("X2"));
                }
                break;
            case Zeichenkette s: Ascii(aus, "<" + Convert.ToHexString(s.Bytes) + ">"); break; // NICHT «(…)»: Kodierung offen
            case Liste l:
                aus.WriteByte((byte)'[');
                for (int k = 0; k < l.Werte.Count; k++) { if (k > 0) aus.WriteByte((byte)' '); SchreibeWert(aus, l.Werte[k]); }
                aus.WriteByte((byte)']');
                break;
            case Woerterbuch d:
                Ascii(aus, "<<");
                foreach (var (schlüssel, wert) in d.Eintraege) { SchreibeWert(aus, schlüssel); aus.WriteByte(32); SchreibeWert(aus, wert); aus.WriteByte(32); }
                Ascii(aus, ">>");
                break;
            case Wahrheit v: Ascii(aus, v.W ? "true" : "false"); break;
            case Nichts: Ascii(aus, "null"); break;
        }
    }
}
