/*
 * Measures text by summing per-byte widths from a 256-entry table indexed by WinAnsi byte, and
 * wraps text into lines that fit a given width. The table is built once by Erzeuge when the class
 * is first used. The string overload of Breite converts text through PdfHilfe.WinAnsi, and
 * Umbrechen calls it again for every candidate line and prefix.
 */
using System.Text;
using PdfSharp.Pdf;

namespace DraveRa.Kern;

/// <summary>
/// Helvetica-Zeichenbreiten in Tausendstel der Schriftgröße. WinAnsi ist eine
/// Byte-Tabelle, der Text wird Byte für Byte übernommen, jedes Byte ist genau
/// ein Zeichen. Kein UTF-8.
/// </summary>
public static class Helvetica
{
    public const double Oberlaenge = 0.718;
    public const double Unterlaenge = -0.207;

    /// <summary>
    /// Has 256 entries, so any byte value is a valid index and Breite never goes out of range.
    /// </summary>
    private static readonly short[] Breiten = Erzeuge();

    /// <summary>Breite eines WinAnsi-Bytes in Tausendsteln.</summary>
    public static int Breite(byte code) => Breiten[code];

    /// <summary>Breite einer WinAnsi-Bytefolge in Seiteneinheit.</summary>
    public static double Breite(ReadOnlySpan<byte> text, double groesse)
    {
        double summe = 0;
        foreach (byte b in text) summe += Breiten[b];
        // Table units are thousandths of the font size: a byte sum of 1000 at size 12 gives 12.
        return summe * groesse / 1000.0;
    }

    /// <summary>Breite eines Textes, in WinAnsi umgesetzt, in Seiteneinheit.</summary>
    public static double Breite(string text, double groesse) => Breite(PdfHilfe.WinAnsi.GetBytes(text), groesse);

    /// <summary>
    /// Text in Zeilen brechen: je Absatz an Leerzeichen, ein zu langes Wort
    /// wird zeichenweise geteilt.
    /// </summary>
    public static List<string> Umbrechen(string text, double groesse, double breite)
    {
        var zeilen = new List<string>();
        // CRLF and lone CR are both turned into LF first, so every kind of line break starts a new
        // paragraph.
        foreach (string absatz in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string aktuell = "";
            // Consecutive spaces give empty words, which are kept as extra spaces once a line has
            // content; leading spaces of a paragraph are dropped, because an empty word joined to
            // an empty line stays empty.
            foreach (string wort in absatz.Split(' '))
            {
                string probe = aktuell.Length == 0 ? wort : aktuell + ' ' + wort;
                // A break only happens when the line already has text; a width of zero or less
                // turns off all wrapping and splitting.
                if (aktuell.Length > 0 && breite > 0 && Breite(probe, groesse) > breite)
                {
                    zeilen.Add(aktuell);
                    aktuell = wort;
                }
                else aktuell = probe;
                // Splits a single word wider than the limit, and stops at one character, so a lone
                // character that is too wide stays on its line.
                while (breite > 0 && Breite(aktuell, groesse) > breite && aktuell.Length > 1)
                {
                    int i = aktuell.Length - 1;
                    while (i > 1 && Breite(aktuell[..i], groesse) > breite) i--;
                    zeilen.Add(aktuell[..i]);
                    aktuell = aktuell[i..];
                }
            }
            // The last line of every paragraph is added even when empty, so blank paragraphs
            // become empty lines.
            zeilen.Add(aktuell);
        }
        return zeilen;
    }

    /// <summary>
    /// The fill order matters: default first, then bytes 32 and up from latin, then the listed
    /// codes between 128 and 159 (the others keep the default), then bytes 160 and up from sonder,
    /// and finally control bytes are zeroed.
    /// </summary>
    private static short[] Erzeuge()
    {
        // Vorgabe 556, ASCII ab 32, CP1252-Sonderzeichen 128–159, Latin-1 ab 160, Steuerzeichen 0.
        var t = new short[256];
        Array.Fill(t, (short)556);
        short[] latin = [278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667,
            667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611,
            722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556,
            556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500,
            334, 260, 334, 584];
        for (int i = 0; i < latin.Length; i++) t[32 + i] = latin[i];
        foreach (var (code, w) in new Dictionary<int, short>
        {
            [128] = 556, [130] = 222, [131] = 556, [132] = 333, [133] = 1000, [134] = 556, [135] = 556,
            [136] = 333, [137] = 1000, [138] = 667, [139] = 333, [140] = 1000, [142] = 611, [145] = 222,
            [146] = 222, [147] = 333, [148] = 333, [149] = 350, [150] = 556, [151] = 1000, [152] = 333,
            [153] = 1000, [154] = 500, [155] = 333, [156] = 944, [158] = 500, [159] = 667,
        }) t[code] = w;
        short[] sonder = [278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
            400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611, 667, 667, 667,
            667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278, 722, 722, 778, 778, 778, 778,
            778, 584, 778, 722, 722, 722, 722, 667, 667, 611, 556, 556, 556, 556, 556, 556, 889, 500, 556,
            556, 556, 556, 278, 278, 278, 278, 556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556,
            556, 500, 556, 500];
        for (int i = 0; i < sonder.Length; i++) t[160 + i] = sonder[i];
        // Done last, so bytes 0 to 31 add no width.
        for (int i = 0; i < 32; i++) t[i] = 0;
        return t;
    }
}
