/*
 * Declares the operating-system services the app calls for choosing PDFs, images, single files,
 * folders and save targets, plus showing a path, opening an address and copying text.
 */
namespace DraveRa.App.Modelle;

/// <summary>Zugang zu Datei- und Ordnerdialogen des Betriebssystems.</summary>
public interface IDateiDienst
{
    /// <summary>
    /// The mehrere flag allows choosing several files, so results always come back as a list.
    /// </summary>
    Task<IReadOnlyList<string>> PdfsWaehlenAsync(string titel, bool mehrere);
    Task<IReadOnlyList<string>> BilderWaehlenAsync(string titel, bool mehrere);
    Task<string?> BildWaehlenAsync();
    Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string ordner);
    Task<string?> OrdnerWaehlenAsync(string titel);
    void ImSystemZeigen(string pfad);
    Task<string?> DateiWaehlenAsync(string titel);
    Task<string?> SpeichernAlsAsync(string titel, string vorschlag, string ordner, string art);
    void LinkOeffnen(string adresse);
    Task KopierenAsync(string text);
}
