/*
 * Splits a content stream's bytes into instructions, each an operator with the operands read
 * before it. Naechstes is the single tokenizer, and it advances a shared position passed by ref.
 * It returns a value, an operator word, an end marker for "]" or ">>", or null at the end of the
 * data. Lies collects values until an operator word closes them into an Anweisung. Lists and
 * dictionaries recurse through Naechstes until their end marker. "BI" hands over to
 * LiesInlineBild, which reads key/value pairs up to "ID" and then raw bytes up to a delimited
 * "EI".
 */
using System.Text;

namespace DraveRa.Kern.Inhalt;

/// <summary>Zerlegt einen Inhaltsstrom in Anweisungen: Operator mit Operanden, oder ein Inline-Bild als Einheit.</summary>
public static class Inhaltsleser
{
    private static bool Leer(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    private static bool Trenner(byte b) => b is (byte)'[' or (byte)']' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
                                          or (byte)'{' or (byte)'}' or (byte)'%';

    /// <summary>
    /// Internal token kinds that Naechstes returns alongside Wert values, so callers can tell
    /// operators and closing brackets apart from operands.
    /// </summary>
    private sealed record Operatorwort(string Text);
    private sealed record Ende(char Zeichen);

    public static List<Anweisung> Lies(byte[] d)
    {
        var anweisungen = new List<Anweisung>();
        var operanden = new List<Wert>();
        int i = 0;
        while (true)
        {
            object? obj = Naechstes(d, ref i);
            if (obj == null) break;
            if (obj is Operatorwort op)
            {
                // An inline image is stored as one instruction with no operands. Any operands
                // collected before "BI" are dropped.
                if (op.Text == "BI")
                {
                    var bild = LiesInlineBild(d, ref i);
                    anweisungen.Add(new Anweisung("BI", new List<Wert>(), bild));
                    operanden = new List<Wert>();
                    continue;
                }
                // The collected list is handed to the instruction, and a fresh list is started
                // rather than cleared, so the two never share state.
                anweisungen.Add(new Anweisung(op.Text, operanden, null));
                operanden = new List<Wert>();
                continue;
            }
            // A stray closing "]" or ">>" at top level reaches here as an Ende and is rejected.
            operanden.Add(obj as Wert ?? throw new FormatException("Unerwartetes Ende."));
        }
        return anweisungen;
    }

    /// <summary>Nächstes Element: Wert, Operatorwort oder Ende-Marker.</summary>
    private static object? Naechstes(byte[] d, ref int i)
    {
        // Skips whitespace and "%" comments, which run up to the next CR or LF.
        while (i < d.Length)
        {
            byte b = d[i];
            if (Leer(b)) { i++; continue; }
            if (b == '%') { while (i < d.Length && d[i] != '\n' && d[i] != '\r') i++; continue; }
            break;
        }
        if (i >= d.Length) return null;

        byte c = d[i];
        switch (c)
        {
            case (byte)'/': return LiesName(d, ref i);
            case (byte)'(': return LiesString(d, ref i);
            case (byte)'<':
                // "<<" opens a dictionary, while a single "<" opens a hex string.
                if (i + 1 < d.Length && d[i + 1] == '<') { i += 2; return LiesWoerterbuch(d, ref i); }
                return LiesHex(d, ref i);
            case (byte)'>':
                if (i + 1 < d.Length && d[i + 1] == '>') { i += 2; return new Ende('>'); }
                throw new FormatException("Unerwartetes «>».");
            case (byte)'[': i++; return LiesListe(d, ref i);
            case (byte)']': i++; return new Ende(']');
            case (byte)'{':
            // Braces carry no value and are skipped, so the token after them is returned instead.
            case (byte)'}': i++; return Naechstes(d, ref i);
            case (byte)')': throw new FormatException("Unerwartetes «)».");
        }

        // Zahl oder Operator: Ziffern, Vorzeichen, Punkt.
        int start = i;
        while (i < d.Length && !Leer(d[i]) && !Trenner(d[i])) i++;
        string wort = Encoding.Latin1.GetString(d, start, i - start);
        if (wort.Length == 0) { i++; throw new FormatException("Unlesbares Zeichen."); }
        char e = wort[0];
        // A leading digit, sign or dot marks a number. Anything else is a keyword or an operator.
        if (char.IsDigit(e) || e is '+' or '-' or '.')
        {
            if (double.TryParse(wort, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double z))
                return new Zahl(z, wort);
            // Manche Erzeuger schreiben Geräteparameter als Brüche (0.2/43.6) – kein Wert, aber wie beim
            // Zahlenleser der Objekte: die ersten Ziffern genügen, die Anweisung geht nicht verloren.
            string nurZiffern = new(wort.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
            double.TryParse(nurZiffern.Length == 0 ? "0" : nurZiffern, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out z);
            // The sign is taken from the first character only. For example, "-5x" keeps only the
            // digit "5", becomes 5, and then -5. Its text is regenerated with PdfZahl.T rather
            // than kept.
            if (wort.StartsWith('-')) z = -z;
            // Parsed numbers keep their source text, so the writer can reproduce them exactly.
            return new Zahl(z, PdfZahl.T(z));
        }
        return wort switch
        {
            "true" => new Wahrheit(true),
            "false" => new Wahrheit(false),
            "null" => new Nichts(),
            _ => new Operatorwort(wort),
        };
    }

    private static Name LiesName(byte[] d, ref int i)
    {
        i++; // «/»
        var sb = new StringBuilder();
        while (i < d.Length && !Leer(d[i]) && !Trenner(d[i]))
        {
            // "#" followed by two hex digits is one byte. For example, "/A#20B" reads as "A B".
            // Any other "#" is kept literally.
            if (d[i] == '#' && i + 2 < d.Length && Hex(d[i + 1]) >= 0 && Hex(d[i + 2]) >= 0)
            {
                // Bytes become chars one to one, so a name holds Latin-1 code points in the range
                // 0–255.
                sb.Append((char)(Hex(d[i + 1]) * 16 + Hex(d[i + 2])));
                i += 3;
            }
            else sb.Append((char)d[i++]);
        }
        return new Name(sb.ToString());
    }

    private static int Hex(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        _ => -1,
    };

    private static Zeichenkette LiesString(byte[] d, ref int i)
    {
        i++; // «(»
        var b = new List<byte>();
        // Counts unescaped parentheses. A "(" inside the string raises the depth, and only the ")"
        // that brings it back to 0 ends the string.
        int ebene = 1;
        while (i < d.Length)
        {
            byte c = d[i++];
            if (c == '\\')
            {
                if (i >= d.Length) break;
                byte e = d[i++];
                switch (e)
                {
                    case (byte)'n': b.Add(10); break;
                    case (byte)'r': b.Add(13); break;
                    case (byte)'t': b.Add(9); break;
                    case (byte)'b': b.Add(8); break;
                    case (byte)'f': b.Add(12); break;
                    // A backslash before a line break joins the lines and adds nothing. After CR,
                    // a following LF is consumed too.
                    case 10: break;
                    case 13:
                        if (i < d.Length && d[i] == 10) i++;
                        break;
                    // Up to three octal digits form a byte, masked to 8 bits. For example, "\101"
                    // gives 65.
                    case >= (byte)'0' and <= (byte)'7':
                    {
                        int wert = e - '0';
                        for (int k = 0; k < 2 && i < d.Length && d[i] >= '0' && d[i] <= '7'; k++)
                            wert = wert * 8 + (d[i++] - '0');
                        b.Add((byte)(wert & 0xFF));
                        break;
                    }
                    // Unknown escapes keep the character itself. For example, "\(" gives "("
                    // without changing the depth.
                    default: b.Add(e); break;
                }
                continue;
            }
            if (c == '(') ebene++;
            else if (c == ')' && --ebene == 0) return new Zeichenkette(b.ToArray());
            // An unescaped CR or CRLF is stored as a single LF.
            if (c == 13)
            {
                if (i < d.Length && d[i] == 10) i++;
                b.Add(10);
            }
            else b.Add(c);
        }
        throw new FormatException("String ohne Ende.");
    }

    private static Zeichenkette LiesHex(byte[] d, ref int i)
    {
        i++; // «<»
        var daten = new List<byte>();
        int hoch = -1;
        // Bytes that are not hex digits, such as whitespace, are skipped. For example, "<4A 5>"
        // gives 0x4A, 0x50.
        while (i < d.Length && d[i] != '>')
        {
            int h = Hex(d[i++]);
            if (h < 0) continue;
            if (hoch < 0) hoch = h;
            else { daten.Add((byte)(hoch * 16 + h)); hoch = -1; }
        }
        if (i >= d.Length) throw new FormatException("Hex-String ohne Ende.");
        i++;
        // An odd final digit is padded with 0, so a trailing "5" becomes 0x50.
        if (hoch >= 0) daten.Add((byte)(hoch * 16));
        return new Zeichenkette(daten.ToArray());
    }

    private static Liste LiesListe(byte[] d, ref int i)
    {
        var werte = new List<Wert>();
        while (true)
        {
            object? obj = Naechstes(d, ref i) ?? throw new FormatException("Liste ohne Ende.");
            switch (obj)
            {
                case Ende e when e.Zeichen == ']': return new Liste(werte);
                case Wert w: werte.Add(w); break;
                // Operator words inside a list are dropped without an error.
                case Operatorwort: break;
                default:
                    throw new FormatException("Unerwartetes Ende in Liste.");
            }
        }
    }

    private static Woerterbuch LiesWoerterbuch(byte[] d, ref int i)
    {
        var eintraege = new List<(Name Schlüssel, Wert Wert)>();
        while (true)
        {
            object? obj = Naechstes(d, ref i) ?? throw new FormatException("Wörterbuch ohne Ende.");
            if (obj is Ende e && e.Zeichen == '>') return new Woerterbuch(eintraege);
            if (obj is not Name schlüssel) throw new FormatException("Schlüssel im Wörterbuch fehlt.");
            object? wertObj = Naechstes(d, ref i) ?? throw new FormatException("Wert im Wörterbuch fehlt.");
            // An operator word such as a bare keyword becomes a Name with the same text.
            if (wertObj is Wert wert) eintraege.Add((schlüssel, wert));
            else if (wertObj is Operatorwort o) eintraege.Add((schlüssel, new Name(o.Text)));
            else throw new FormatException("Wert im Wörterbuch fehlt.");
        }
    }

    private static InlineBild LiesInlineBild(byte[] d, ref int i)
    {
        var eintraege = new List<(Name Schlüssel, Wert Wert)>();
        while (true)
        {
            object? obj = Naechstes(d, ref i) ?? throw new FormatException("Inline-Bild ohne «ID».");
            if (obj is Operatorwort o && o.Text == "ID") break;
            if (obj is not Name name) throw new FormatException("Inline-Bild: Schlüssel fehlt.");
            object? wertObj = Naechstes(d, ref i) ?? throw new FormatException("Inline-Bild: Wert fehlt.");
            // Bare words as values, such as abbreviated filter names, are stored as Names.
            eintraege.Add((name, wertObj is Operatorwort ow ? new Name(ow.Text) : (Wert)wertObj));
        }
        // Nach «ID» genau ein Leerzeichen, dann die Bilddaten bis «EI».
        if (i < d.Length && Leer(d[i])) i++;
        int start = i;
        // "EI" only counts if it is preceded by whitespace (or begins the data) and followed by
        // whitespace, a delimiter or the end of the data. This keeps "EI" bytes inside the image
        // data from ending it.
        for (int j = start; j + 1 < d.Length; j++)
        {
            if (d[j] != 'E' || d[j + 1] != 'I') continue;
            if (j > start && !Leer(d[j - 1])) continue;
            if (j + 2 < d.Length && !Leer(d[j + 2]) && !Trenner(d[j + 2])) continue;
            // One whitespace byte before "EI" is excluded. For example, "ID abc EI" yields the
            // data "abc".
            int end = j > start && Leer(d[j - 1]) ? j - 1 : j;
            var daten = d[start..end];
            i = j + 2;
            return new InlineBild(new Woerterbuch(eintraege), daten);
        }
        throw new FormatException("Inline-Bild ohne «EI».");
    }
}
