using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace DraveRa.Kern;

/// Passwortschutz an und ab — mit PDFsharp und AES (V5).
public static class Schutz
{
    /// Braucht die Datei ein Passwort zum Öffnen?
    public static bool BrauchtPasswort(byte[] pdf)
    {
        try
        {
            using var ms = new MemoryStream(pdf, writable: false);
            // InformationOnly is enough to find out whether a password is needed. The document is
            // closed again right away.
            using (PdfReader.Open(ms, PdfDocumentOpenMode.InformationOnly))
                return false;      // hat ohne Passwort aufgemacht
        }
        catch (PdfReaderException e) when (IstPasswortFehler(e))
        {
            return true;
        }
        catch
        {
            // Was PDFsharp nicht lesen kann, gilt hier nicht als geschützt —
            // beim Öffnen kommt dann die passende Fehlermeldung.
            return false;
        }
    }

    /// Ist denn überhaupt irgendein Schutz im Spiel? (für Kennzeichnungen in der Datei-Anzeige)
    public static bool IstVerschluesselt(byte[] pdf)
    {
        try
        {
            using var ms = new MemoryStream(pdf, writable: false);
            using var doc = PdfReader.Open(ms, PdfDocumentOpenMode.Import);
            // A file with an empty user password opens without asking, so it counts here as
            // encrypted even though BrauchtPasswort returns false for it.
            return doc.SecuritySettings.IsEncrypted;
        }
        // A file that needs a password to open is encrypted as well.
        catch (PdfReaderException e) when (IstPasswortFehler(e)) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// PDFsharp signals a password problem only in the message text, so the check is done on the
    /// wording.
    /// </summary>
    private static bool IstPasswortFehler(Exception e)
        => e.Message.Contains("password", StringComparison.OrdinalIgnoreCase);

    /// Entsperrt eine gesperrte Datei und liefert eine offene zurück.
    public static byte[] Entsperren(byte[] pdf, string passwort)
    {
        PdfDocument doc;
        try
        {
            doc = PdfReader.Open(new MemoryStream(pdf, writable: false), passwort, PdfDocumentOpenMode.Modify);
        }
        catch (PdfReaderException e) when (IstPasswortFehler(e))
        {
            throw new PdfFehler("Das Passwort stimmt nicht.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Auch andere Ausnahmen können ein falsches Passwort melden.
            if (IstPasswortFehler(e)) throw new PdfFehler("Das Passwort stimmt nicht.");
            throw new PdfFehler("Dieses geschützte PDF lässt sich nicht öffnen (der Schutz ist unbekannt oder die Datei beschädigt).", e);
        }

        using (doc)
        {
            // Encryption is removed before saving. Speichern also compacts the file and fills in
            // an empty Creator.
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            return PdfHilfe.Speichern(doc);
        }
    }

    /// Versiegelt ein offenes PDF mit Passwort. `druckenErlaubt` und
    /// `aendernErlaubt` steuern die Rechte; Formulare ausfüllen und Inhalte
    /// herauskopieren bleiben immer erlaubt.
    public static byte[] Verschluesseln(byte[] pdf, string passwort,
        bool druckenErlaubt = true, bool aendernErlaubt = true)
    {
        // An empty password is rejected before the file is opened.
        if (string.IsNullOrEmpty(passwort))
            throw new PdfFehler("Das Passwort darf nicht leer sein.");

        // Oeffnen rejects input that is already protected and gives its own message.
        using var doc = PdfHilfe.Oeffnen(pdf, PdfDocumentOpenMode.Modify);
        var s = doc.SecuritySettings;
        s.UserPassword = passwort;
        // Ohne Einschränkungen ist das Eigentümerpasswort dasselbe; sonst ein
        // zufälliges, damit sich die Sperren nicht mit dem Nutzerpasswort aufheben lassen.
        s.OwnerPassword = druckenErlaubt && aendernErlaubt ? passwort : Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        s.PermitPrint = druckenErlaubt;
        s.PermitFullQualityPrint = druckenErlaubt;
        s.PermitModifyDocument = aendernErlaubt;
        s.PermitAssembleDocument = aendernErlaubt;
        s.PermitAnnotations = aendernErlaubt;
        s.PermitFormsFill = true;
        s.PermitExtractContent = true;
        doc.SecurityHandler.SetEncryptionToV5(true);
        doc.Options.CompressContentStreams = true;

        using var ms = new MemoryStream();
        // The file is saved directly, without the cleanup and Creator default of
        // PdfHilfe.Speichern.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }
}
