using System.Globalization;

namespace DraveRa.Kern;

/// <summary>
/// Zahl für einen PDF-Operanden: Punkt als Dezimaltrenner unabhängig von der Kultur,
/// auf vier Stellen gerundet, ohne Exponentialschreibweise. NaN und Unendlich werden 0.
/// </summary>
internal static class PdfZahl
{
    public static string T(double w)
    {
        if (double.IsNaN(w) || double.IsInfinity(w)) w = 0;
        string t = Math.Round(w, 4).ToString("0.####", CultureInfo.InvariantCulture);
        // Tiny negatives such as -0.00001 round to negative zero, which would print as "-0".
        return t == "-0" ? "0" : t;
    }
}
