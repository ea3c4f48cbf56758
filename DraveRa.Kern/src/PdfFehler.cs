namespace DraveRa.Kern;

/// <summary>
/// Fehler bei einer PDF, die sich nicht lesen oder bearbeiten lässt; der Text ist
/// für die Anzeige bestimmt.
/// </summary>
public sealed class PdfFehler : Exception
{
    /// <summary>
    /// The inner exception keeps the technical cause alongside the display text.
    /// </summary>
    public PdfFehler(string text, Exception? innen = null) : base(text, innen) { }
}
