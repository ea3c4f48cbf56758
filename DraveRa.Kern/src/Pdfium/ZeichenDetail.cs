namespace DraveRa.Kern.Pdfium;

/// <summary>
/// Ein erkanntes Zeichen mit Lage, Schrift und Farbe.
/// </summary>
/// <param name="Unicode">Der im Dokument hinterlegte Unicode-Wert.</param>
/// <param name="X">Der Ursprung des Zeichens auf der Grundlinie.</param>
/// <param name="Y">Siehe <paramref name="X"/>.</param>
/// <param name="Links">Zeichenkasten, PDF-Y-aufwärts.</param>
/// <param name="Unten">Siehe <paramref name="Links"/>.</param>
/// <param name="Rechts">Siehe <paramref name="Links"/>.</param>
/// <param name="Oben">Siehe <paramref name="Links"/>.</param>
/// <param name="Erzeugt">Das Zeichen steht nicht im Dokument, sondern wurde beim Auslesen
/// erzeugt.</param>
/// <param name="Groesse">Schriftgrad in typografischen Punkten.</param>
/// <param name="Schrift">Familienname der Schrift.</param>
/// <param name="Fett">Schriftart-Option.</param>
/// <param name="Kursiv">Schriftart-Option.</param>
/// <param name="R">Füllfarbe, jeder Kanal 0..1.</param>
/// <param name="G">Füllfarbe, jeder Kanal 0..1.</param>
/// <param name="B">Füllfarbe, jeder Kanal 0..1.</param>
/// <param name="Winkel">Drehung der Vorlaufrichtung in Grad.</param>
public sealed record ZeichenDetail(
    int Unicode, double X, double Y,
    double Links, double Unten, double Rechts, double Oben,
    bool Erzeugt,
    double Groesse, string Schrift, bool Fett, bool Kursiv,
    double R, double G, double B,
    double Winkel);
