/*
 * Wraps the storage provider, launcher and clipboard of one Avalonia window behind methods that
 * pick files or folders, ask for a save target, open web links, copy text and reveal a file in the
 * system file manager. Each picker method builds its options, awaits the window's dialog and turns
 * the chosen items into local paths with TryGetLocalPath. A cancelled dialog yields an empty list
 * or null. Both save methods use the same start-folder step, applied only when the given folder
 * exists on disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using DraveRa.App.Modelle;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DraveRa.App.Ansichten;

/// <summary>Implementiert <see cref="IDateiDienst"/> mit den Dialogen des Betriebssystems.</summary>
public sealed class DateiDienst : IDateiDienst
{
    /// <summary>
    /// The window whose StorageProvider, Launcher and Clipboard every method uses; it is set once
    /// in the constructor.
    /// </summary>
    private readonly Window _fenster;

    /// <summary>Das PDF-Dateityp-Muster des Betriebssystem-Dialogs.</summary>
    private static readonly FilePickerFileType Pdf = new("PDF")
    {
        Patterns = ["*.pdf"],
        AppleUniformTypeIdentifiers = ["com.adobe.pdf"],
        MimeTypes = ["application/pdf"]
    };

    /// <summary>Das Unterschriften-Bild (PNG oder JPEG).</summary>
    private static readonly FilePickerFileType Bild = new("Bild (PNG oder JPEG)")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg"],
        MimeTypes = ["image/png", "image/jpeg"]
    };

    /// <summary>Allgemeine Bilder in den gängigen Formaten.</summary>
    private static readonly FilePickerFileType Bilder = new("Bilder")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.bmp", "*.webp", "*.heic"],
        AppleUniformTypeIdentifiers = ["public.image"],
        MimeTypes = ["image/*"]
    };

    /// <summary>Das Fenster, an das die Dialoge gebunden werden.</summary>
    public DateiDienst(Window fenster)
    {
        _fenster = fenster;
    }

    public async Task<IReadOnlyList<string>> PdfsWaehlenAsync(string titel, bool mehrere)
    {
        var sp = _fenster.StorageProvider;
        var op = new FilePickerOpenOptions { Title = titel, AllowMultiple = mehrere, FileTypeFilter = [Pdf] };
        var ausgewaehlt = await sp.OpenFilePickerAsync(op);
        // Items without a local path are dropped, so the list can be shorter than the user's
        // selection, and it is empty after a cancel; the second Select only removes the nullable
        // type.
        return ausgewaehlt
            .Select(x => x.TryGetLocalPath())
            .Where(p => p is not null)
            .Select(p => p!)
            .ToList();
    }

    public async Task<string?> BildWaehlenAsync()
    {
        var sp = _fenster.StorageProvider;
        var op = new FilePickerOpenOptions
        {
            Title = "Bild der Unterschrift wählen",
            AllowMultiple = false,
            FileTypeFilter = [Bild]
        };
        var ausgewaehlt = await sp.OpenFilePickerAsync(op);
        // A cancel gives an empty list and thus null, and so does a chosen item without a local
        // path, so the caller cannot tell these two cases apart.
        return ausgewaehlt.Count > 0 ? ausgewaehlt[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string? ordner)
    {
        var optionen = new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = vorschlag,
            FileTypeChoices = [Pdf],
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true
        };

        // A missing or nonexistent folder leaves the start location unset, so the dialog chooses
        // its own; TryGetFolderFromPathAsync can also return null, with the same effect.
        if (ordner is not null && Directory.Exists(ordner))
        {
            optionen.SuggestedStartLocation = await _fenster.StorageProvider.TryGetFolderFromPathAsync(ordner);
        }

        var ziel = await _fenster.StorageProvider.SaveFilePickerAsync(optionen);
        // Null when the dialog is cancelled or the chosen target has no local path.
        return ziel?.TryGetLocalPath();
    }

    public async Task<string?> OrdnerWaehlenAsync(string titel)
    {
        var sp = _fenster.StorageProvider;
        var op = new FolderPickerOpenOptions { Title = titel, AllowMultiple = false };
        var ausgewaehlt = await sp.OpenFolderPickerAsync(op);
        return ausgewaehlt.Count > 0 ? ausgewaehlt[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> BilderWaehlenAsync(string titel, bool mehrere)
    {
        var sp = _fenster.StorageProvider;
        var op = new FilePickerOpenOptions { Title = titel, AllowMultiple = mehrere, FileTypeFilter = [Bilder] };
        var ausgewaehlt = await sp.OpenFilePickerAsync(op);
        // Filters the same way as PdfsWaehlenAsync: paths that cannot be resolved are dropped, and
        // a cancel gives an empty list.
        return ausgewaehlt.Select(x => x.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToList();
    }

    public async Task<string?> DateiWaehlenAsync(string titel)
    {
        var sp = _fenster.StorageProvider;
        // No FileTypeFilter is set, so the dialog accepts any file type.
        var op = new FilePickerOpenOptions { Title = titel, AllowMultiple = false };
        var ausgewaehlt = await sp.OpenFilePickerAsync(op);
        return ausgewaehlt.Count > 0 ? ausgewaehlt[0].TryGetLocalPath() : null;
    }

    // txt, docx und png bekommen einen eigenen Dateityp; jede andere Endung bleibt ohne Filter.
    public async Task<string?> SpeichernAlsAsync(string titel, string vorschlag, string? ordner, string art)
    {
        // The match is exact and case-sensitive: "TXT" or ".txt" fall through to null just like
        // any unknown type.
        var typ = art switch
        {
            "txt" => new FilePickerFileType("Text")
            {
                Patterns = ["*.txt"],
                AppleUniformTypeIdentifiers = ["public.plain-text"],
                MimeTypes = ["text/plain"]
            },
            "docx" => new FilePickerFileType("Word")
            {
                Patterns = ["*.docx"],
                AppleUniformTypeIdentifiers = ["org.openxmlformats.wordprocessingml.document"]
            },
            "png" => new FilePickerFileType("PNG")
            {
                Patterns = ["*.png"],
                AppleUniformTypeIdentifiers = ["public.png"]
            },
            _ => null
        };

        var optionen = new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = vorschlag,
            ShowOverwritePrompt = true
        };
        // A file type and a default extension are set only for a known type, so art "csv" gets
        // neither, and the name comes back exactly as the user typed it.
        if (typ is not null)
        {
            optionen.FileTypeChoices = [typ!];
            optionen.DefaultExtension = art;
        }

        if (ordner is not null && Directory.Exists(ordner))
        {
            optionen.SuggestedStartLocation = await _fenster.StorageProvider.TryGetFolderFromPathAsync(ordner);
        }

        var ziel = await _fenster.StorageProvider.SaveFilePickerAsync(optionen);
        return ziel?.TryGetLocalPath();
    }

    public void LinkOeffnen(string adresse)
    {
        // Nur http- und https-Adressen werden im Standardbrowser geöffnet.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            return;
        }
        // The launch task is discarded without being awaited, so the method returns at once and
        // the caller never sees whether the browser opened.
        _ = _fenster.Launcher.LaunchUriAsync(uri);
    }

    public async Task KopierenAsync(string text)
    {
        // With no clipboard available, nothing is copied and no error is raised.
        if (_fenster.Clipboard is { } zwischenablage)
        {
            await zwischenablage.SetTextAsync(text);
        }
    }

    /// <summary>Öffnet den Dateimanager mit der Datei vorausgewählt.</summary>
    public void ImSystemZeigen(string pfad)
    {
        // macOS gets "open -R", which reveals the file in the Finder. Other systems get
        // "xdg-open" with the file's folder, since it cannot select a file.
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("explorer.exe") { UseShellExecute = false }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
        // In the fallback branch the path is first made absolute, because
        // GetDirectoryName("a.pdf") would return an empty string, while the full path yields the
        // current directory.
        if (OperatingSystem.IsWindows())
        {
            // The switch and the path go in as separate ArgumentList entries, so a path containing
            // spaces is quoted as one argument instead of being split.
            psi.ArgumentList.Add("/select,");
            psi.ArgumentList.Add(pfad);
        }
        else if (OperatingSystem.IsMacOS())
        {
            psi.ArgumentList.Add("-R");
            psi.ArgumentList.Add(pfad);
        }
        else psi.ArgumentList.Add(Path.GetDirectoryName(Path.GetFullPath(pfad))!);
        // Start can return null, hence the null check; Dispose only frees this process handle, and
        // the file manager keeps running.
        Process.Start(psi)?.Dispose();
    }
}
