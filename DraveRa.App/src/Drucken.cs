/*
 * Writes the PDF bytes under a unique name into the «Druck» subfolder of the data folder and
 * prints it. On macOS it loads PDFKit into the process and drives a PDFDocument print operation
 * through raw Objective-C message sends, blocking until the system print panel closes. On Windows
 * it starts the shell «print» verb of the registered PDF handler. Other systems get
 * PlatformNotSupportedException, and Aufraeumen clears old PDFs from that folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DraveRa.App;

/// <summary>
/// PDFs an den Drucker schicken. Unter macOS über PDFKit mit dem Drucker-Fenster des Systems,
/// unter Windows über die «print»-Aktion des Programms, das für PDFs eingestellt ist.
/// </summary>
public static class Drucken
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";
    private const int RTLD_LAZY = 1;
    private const nint AufSeiteEinpassen = 1;

    [DllImport(Objc)] private static extern nint objc_getClass(string name);
    [DllImport(Objc)] private static extern nint sel_registerName(string name);
    /// <summary>
    /// objc_msgSend is bound several times under different signatures; each overload has to match
    /// the argument and return types of the selector it is used with, because objc_msgSend has no
    /// fixed signature of its own.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint o, nint sel);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint o, nint sel, nint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint o, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint o, nint sel, nint a, nint b, [MarshalAs(UnmanagedType.I1)] bool c);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgBool(nint o, nint sel, [MarshalAs(UnmanagedType.I1)] bool a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgGibtBool(nint o, nint sel);

    [DllImport("/usr/lib/libSystem.dylib")] private static extern nint dlopen(string pfad, int modus);

    /// <summary>Der Ordner für die vorbereiteten Druckstücke.</summary>
    public static string Ordner(Datenordner d) => d.Datei("Druck");

    public static void Aufraeumen(Datenordner d)
    {
        try
        {
            var ordner = Ordner(d);
            if (!Directory.Exists(ordner)) return;
            // Deletes only PDFs whose last write is more than 30 minutes ago, so a file written
            // shortly before stays. Both times are in UTC. IO and access errors are swallowed.
            foreach (var dat in Directory.GetFiles(ordner, "*.pdf"))
                if (File.GetLastWriteTimeUtc(dat) < DateTime.UtcNow.AddMinutes(-30))
                    File.Delete(dat);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Druckt die PDF-Fassung. Unter macOS blockiert der Aufruf, bis das Druckfenster
    /// beendet ist; das Ergebnis sagt, ob wirklich gedruckt wurde. Unter Windows gilt der
    /// Auftrag als erledigt, sobald er dem PDF-Programm übergeben ist.
    /// </summary>
    public static bool Ausfuehren(byte[] pdf, string name, Datenordner d)
    {
        var ordner = Ordner(d);
        Directory.CreateDirectory(ordner);
        var dateiname = Path.GetFileNameWithoutExtension(name);
        // Eindeutig im Namen, damit zwei Dokumente gleichen Namens sich nicht ins Gehege kommen.
        var kennung = "-";
        // Example: name «Brief.pdf» gives «Brief-» plus the first six hex digits of a new GUID,
        // such as «Brief-3f9a1c.pdf». GetFileNameWithoutExtension drops any folder part of name.
        var datei = Path.Combine(ordner, dateiname + kennung + Guid.NewGuid().ToString("N")[..6] + ".pdf");
        File.WriteAllBytes(datei, pdf);
        bool gedruckt;
        if (OperatingSystem.IsMacOS())
        {
            // The temporary file is deleted once the blocking print dialog returns, even if it
            // throws; a failed delete is ignored.
            try { gedruckt = MacDrucken(datei, Path.GetFileNameWithoutExtension(name)); }
            finally { try { File.Delete(datei); } catch (IOException) { } }
        }
        else if (OperatingSystem.IsWindows())
        {
            try
            {
                // The file is left in place here, because the PDF program may still be reading it
                // after Process.Start returns. Aufraeumen removes it once it is older than 30
                // minutes. true here only means that the handler was started.
                using var p = Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true, Verb = "print" });
                gedruckt = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new InvalidOperationException("Zum Drucken braucht Windows ein Programm für PDFs (zum Beispiel Edge oder Acrobat Reader).");
            }
        }
        else throw new PlatformNotSupportedException("Drucken geht auf diesem System nicht.");
        return gedruckt;
    }

    private static bool MacDrucken(string datei, string titel)
    {
        // PDFDocument comes from PDFKit. If that framework cannot be loaded, the Quartz umbrella
        // framework is tried before giving up.
        if (dlopen("/System/Library/Frameworks/PDFKit.framework/PDFKit", RTLD_LAZY) == nint.Zero
            && dlopen("/System/Library/Frameworks/Quartz.framework/Quartz", RTLD_LAZY) == nint.Zero)
            throw new InvalidOperationException("Der Druckdienst des Mac ist nicht verfügbar.");
        var cstr = objc_getClass("NSString");
        var urlCls = objc_getClass("NSURL");
        var pfad = Msg(cstr, sel_registerName("stringWithUTF8String:"), datei);
        var url = Msg(urlCls, sel_registerName("fileURLWithPath:"), pfad);
        var doc = Msg(objc_getClass("PDFDocument"), sel_registerName("alloc"));
        // initWithURL: returns nil when the file cannot be opened as PDF, which becomes an
        // exception. From here on the object came from alloc and is released in the finally block.
        doc = Msg(doc, sel_registerName("initWithURL:"), url);
        if (doc == nint.Zero) throw new InvalidOperationException("Das PDF lässt sich zum Drucken nicht öffnen.");
        try
        {
            var info = Msg(objc_getClass("NSPrintInfo"), sel_registerName("sharedPrintInfo"));
            var op = Msg(doc, sel_registerName("printOperationForPrintInfo:scalingMode:autoRotate:"),
                info, AufSeiteEinpassen, true);
            if (op == nint.Zero) throw new InvalidOperationException("Der Druck liess sich nicht vorbereiten.");
            var t = Msg(cstr, sel_registerName("stringWithUTF8String:"), titel);
            Msg(op, sel_registerName("setJobTitle:"), t);
            MsgBool(op, sel_registerName("setShowsPrintPanel:"), true);
            MsgBool(op, sel_registerName("setShowsProgressPanel:"), true);
            // Runs modally with the print panel and the progress panel; the returned BOOL is
            // passed on and is false when the user cancels.
            return MsgGibtBool(op, sel_registerName("runOperation"));
        }
        finally { Msg(doc, sel_registerName("release")); }
    }
}
