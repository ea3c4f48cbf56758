using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;

namespace DraveRa.Kern.Ocr;

/// <summary>
/// Texterkennung über Apple Vision. Ein eigenes Hilfsprogramm nimmt das Bild einer
/// Seite als Datei entgegen und antwortet mit der Zeilenliste als JSON.
///
/// Ein Aufruf je Seite; jeder Aufruf zahlt den Start des Hilfsprogramms.
/// </summary>
public sealed class MacVisionOcrMotor : IOcrMotor
{
    private readonly string _programm;
    private readonly string _tempOrdner;
    private readonly string? _sprachen;
    private readonly TimeSpan _frist;

    public string Name => "Apple Vision";

    /// <param name="programm">Pfad des Hilfsprogramms; ohne Angabe über
    /// <see cref="WaehleProgramm"/> bestimmt.</param>
    /// <param name="tempOrdner">Wohin die Bilder für das Hilfsprogramm gelegt werden;
    /// ohne Angabe der temporäre Ordner des Systems.</param>
    /// <param name="sprachen">Die Sprachen in der Folge ihres Vorrangs;
    /// <c>null</c> lässt die Vorgabe des Hilfsprogramms gelten.</param>
    /// <param name="frist">Wie lange ein Aufruf dauern darf; ohne Angabe zwei Minuten.</param>
    public MacVisionOcrMotor(string? programm = null, string? tempOrdner = null,
                             IEnumerable<string>? sprachen = null, TimeSpan? frist = null)
    {
        _programm = programm ?? WaehleProgramm(AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("EG_OCR_MAC"));
        _tempOrdner = tempOrdner ?? Path.GetTempPath();
        _sprachen = sprachen is null ? null : string.Join(',', sprachen);
        _frist = frist ?? TimeSpan.FromMinutes(2);
        // Bilder früherer Läufe, die nicht mehr laufen, werden weggeräumt.
        RaeumeTempAuf(_tempOrdner);
    }

    public string? Bereitschaft()
    {
        if (!OperatingSystem.IsMacOS())
            return "Die Texterkennung mit Apple Vision läuft nur auf dem Mac.";
        if (!File.Exists(_programm))
            return $"Das Hilfsprogramm für die Texterkennung fehlt: {_programm}. "
                 + "Bitte die App neu installieren.";
        return null;
    }

    /// <summary>
    /// The file is written and deleted around every call, so each page costs one disk round trip
    /// and one start of the helper program.
    /// </summary>
    public async Task<IReadOnlyList<OcrZeile>> ErkenneAsync(byte[] jpegOderPng, CancellationToken ct = default)
    {
        var grund = Bereitschaft();
        if (grund is not null) throw new InvalidOperationException(grund);

        Directory.CreateDirectory(_tempOrdner);
        var datei = Path.Combine(_tempOrdner,
            $"eg-ocr-{Environment.ProcessId}-{Guid.NewGuid():N}.bild");

        var dateiSchreiben = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            dateiSchreiben.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // CreateNew: eine fremde Datei gleichen Namens wird nicht überschrieben, sondern
        // lehnt die Erkennung ab.

        try
        {
            await using (var fs = new FileStream(datei, dateiSchreiben))
                await fs.WriteAsync(jpegOderPng, ct);

            var start = new ProcessStartInfo(_programm)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(datei);
            // All languages go as one comma-separated argument, in order of precedence.
            if (_sprachen is not null) start.ArgumentList.Add(_sprachen);

            using var prozess = Process.Start(start)
                ?? throw new InvalidOperationException("Das Hilfsprogramm für die Texterkennung liess sich nicht starten.");

            // Linked to ct, so this source cancels on the caller's cancellation as well as on the
            // time limit.
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zeit.CancelAfter(_frist);
            using var abbruch = zeit.Token.Register(() =>
            {
                // The process may already have exited when the token fires; the exception is
                // swallowed then.
                try { prozess.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            });

            // Vor dem Warten lesen: bei vielen Zeilen fuellt der Puffer der Pipe sich,
            // der Prozess stoppt, und das Warten liefe in die Frist.
            var aus = prozess.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var fehler = prozess.StandardError.ReadToEndAsync(CancellationToken.None);
            // Waits without a token. Cancellation acts only through Kill, so the process is never
            // left running unattended.
            await prozess.WaitForExitAsync(CancellationToken.None);

            // Checked before the timeout. The linked source also reports cancellation when ct was
            // cancelled, and this order keeps a caller's cancel from being reported as a timeout.
            ct.ThrowIfCancellationRequested();
            if (zeit.IsCancellationRequested)
                throw new TimeoutException("Die Texterkennung hat zu lange gedauert und wurde abgebrochen.");
            if (prozess.ExitCode != 0)
            {
                var meldung = await fehler;
                throw new InvalidOperationException("Texterkennung fehlgeschlagen: " + meldung.Trim());
            }

            // Output that is not JSON throws from the deserialiser, not from here.
            var antwort = System.Text.Json.JsonSerializer.Deserialize<Antwort>(await aus)
                          ?? throw new InvalidOperationException("Die Texterkennung lieferte keine Daten.");
            // A missing "lines" array is an error, but an empty one gives an empty list.
            return antwort.Lines is null
                ? throw new InvalidOperationException("Die Texterkennung lieferte keine Daten.")
                : antwort.Lines.Select(z => new OcrZeile(z.Text, z.X, z.Y, z.W, z.H)).ToList();
        }
        finally
        {
            // Runs on success, failure and cancellation alike. A file that cannot be deleted stays
            // behind for a later RaeumeTempAuf.
            try { File.Delete(datei); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Das zu nehmende Hilfsprogramm. Vorrang hat das im App-Ordner
    /// ausgelieferte; fehlt es, die <c>EG_OCR_MAC</c>-Umgebungsvariable, sofern gesetzt.</summary>
    public static string WaehleProgramm(string appOrdner, string? umgebung)
    {
        var ausgeliefert = Path.Combine(appOrdner, "eg-ocr-mac");
        // An empty variable counts as unset. The bundled path is returned even when it does not
        // exist, and Bereitschaft then reports it.
        if (!File.Exists(ausgeliefert) && !string.IsNullOrEmpty(umgebung))
            return umgebung;
        return ausgeliefert;
    }

    /// <summary>Loescht im Ordner uebrig gebliebene Bilder von Laeufen, die nicht mehr
    /// laufen, und gibt die Zahl der geloeschten Dateien zurueck.</summary>
    public static int RaeumeTempAuf(string ordner)
    {
        var entfernt = 0;
        string[] dateien;
        try { dateien = Directory.GetFiles(ordner, "eg-ocr-*.bild"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        foreach (var datei in dateien)
        {
            try
            {
                if (LaeuftNoch(Path.GetFileNameWithoutExtension(datei))) continue;
                File.Delete(datei);
                entfernt++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return entfernt;
    }

    /// <summary>Format <c>eg-ocr-&lt;Prozess&gt;-&lt;Hex&gt;</c>: ob der Prozess, der das
    /// Bild anlegte, noch laeuft.</summary>
    private static bool LaeuftNoch(string name)
    {
        var teile = name.Split('-');
        // "eg-ocr-123-abc" splits into four parts with pid 123. Any other shape counts as not
        // running, so the file is deleted.
        if (teile.Length != 4 || !int.TryParse(teile[2], out var pid)) return false;
        try
        {
            using var prozess = Process.GetProcessById(pid);
            return !prozess.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false;
        }
    }

    // Die Namen am Wire: lines; je Zeile text, x, y, w, h.
    private sealed record Antwort([property: JsonPropertyName("lines")] List<Zeile> Lines);
    private sealed record Zeile(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("x")] double X,
        [property: JsonPropertyName("y")] double Y,
        [property: JsonPropertyName("w")] double W,
        [property: JsonPropertyName("h")] double H);
}
