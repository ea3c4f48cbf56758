using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace DraveRa.Kern;

/// <summary>Eine Textzeile auf der Seite mit dem Feld jedes Zeichens</summary>
public sealed record Textzeile(string Text, Rechteck Feld, double X, double Y, double Winkel, double Grundlinie, double Anfang, double Groesse, Farbe Farbe, string Schrift, bool Fett, bool Kursiv, IReadOnlyList<Rechteck> Zeichen)
{
}
