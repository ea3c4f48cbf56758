namespace DraveRa.Kern.Pdfium;

/// <summary>
/// Ein Zeichen: Unicode plus Zeichenkasten in PDF-Koordinaten
/// (Y aufwärts, Ursprung unten links).
/// </summary>
/// <param name="Unicode">Der im Dokument hinterlegte Unicode-Wert.</param>
/// <param name="Erzeugt">Das Zeichen steht nicht im Dokument, sondern wurde beim Auslesen
/// erzeugt.</param>
public readonly record struct PdfZeichen(
    int Unicode, double Links, double Unten, double Rechts, double Oben,
    bool Erzeugt);
