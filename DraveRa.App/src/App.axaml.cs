using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DraveRa.App.Ansichten;
using DraveRa.App.Modelle;

namespace DraveRa.App;

/// <summary>
/// Der Datenordner der App im Benutzerprofil.
/// </summary>
public sealed class Datenordner
{
    /// <summary>
    /// Der Ordner auf der Festplatte, der angelegt wird, wenn es ihn noch nicht
    /// gibt: 'Application Support' bei Mac, 'AppData\Local' bei Windows, sonst
    /// 'ApplicationData'.
    /// </summary>
    public string Pfad { get; }

    public Datenordner(string? pfad = null)
    {
        Pfad = pfad ?? Standard();
        // Creates missing parent folders too and does nothing if the folder already exists.
        System.IO.Directory.CreateDirectory(Pfad);
    }

    public static string Standard()
    {
        if (OperatingSystem.IsWindows())
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EifachDraveRa");
        }
        if (OperatingSystem.IsMacOS())
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "EifachDraveRa");
        }
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EifachDraveRa");
    }

    /// <summary>
    /// If name is an absolute path, Path.Combine returns it unchanged and Pfad is ignored.
    /// </summary>
    public string Datei(string name) => System.IO.Path.Combine(Pfad, name);
}

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Der geteilte Datenordner der App; beim Start angelegt, falls noch keiner
    /// gesetzt ist.
    /// </summary>
    public static Datenordner? Daten { get; set; }

    /// <summary>Die Dateien, die beim Start geöffnet werden.</summary>
    public static IReadOnlyList<string> StartDateien { get; set; } = Array.Empty<string>();

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A folder already assigned before start is kept; only a null one is replaced by the
            // platform default.
            Daten ??= new Datenordner();
            var fenster = new HauptFenster();
            var vm = new HauptVm(new DateiDienst(fenster), Daten);
            fenster.DataContext = vm;
            desktop.MainWindow = fenster;

            // Unerwartete Fehler in den Befehlen erscheinen als Hinweis.
            Befehl.UnerwarteterFehler = e => vm.Warne($"Das hat nicht geklappt: {e.Message}");

            // Unbehandelte Fehler der Oberfläche ins Protokoll schreiben und als
            // Hinweis zeigen; Speichermangel wird nicht abgefangen.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Fehlerprotokoll.Schreibe("Oberfläche", e.Exception);
                // Logging runs before this check, so out-of-memory is still written to the log. It
                // is then left unhandled and keeps propagating.
                if (e.Exception is OutOfMemoryException) return;
                e.Handled = true;
                vm.Warne($"Das hat nicht geklappt: {e.Exception.Message}");
            };

            desktop.ShutdownRequested += (_, e) =>
            {
                // Shutdown passes straight through when the window has nothing to ask. Otherwise
                // it is cancelled and closing goes through the window's own close path.
                if (!fenster.MussFragen) return;
                e.Cancel = true;
                fenster.Close();
            };

            // The view model is disposed only once the desktop lifetime exits.
            desktop.Exit += (_, _) => vm.Dispose();

            Drucken.Aufraeumen(Daten);

            // Die Start-Arbeiten laufen erst, wenn das Fenster steht.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _ = vm.ProBeimStartAsync(), DispatcherPriority.Background);
            // Default priority is higher than Background, so opening these files is queued ahead
            // of the start work posted above.
            if (StartDateien.Count > 0)
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => _ = vm.DateienOeffnenAsync(StartDateien, zuletzt: true));

            // Ein mit "Öffnen mit..." oder am Dock gereichtes Dokument wird im
            // laufenden Programm geöffnet.
            if (this.TryGetFeature<IActivatableLifetime>() is { } aktivierung)
            {
                aktivierung.Activated += (_, e) =>
                {
                    if (e is not FileActivatedEventArgs datei) return;
                    // Files without a local path are dropped. If none remain, nothing is posted.
                    var pfade = datei.Files.Select(x => x.TryGetLocalPath())
                        .Where(p => p is not null).Select(p => p!).ToList();
                    if (pfade.Count > 0)
                        Avalonia.Threading.Dispatcher.UIThread.Post(
                            () => _ = vm.DateienOeffnenAsync(pfade, zuletzt: true));
                };
            }

            // Am Mac steht "Über" im App-Menü.
            if (OperatingSystem.IsMacOS())
                AppMenue(fenster);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void AppMenue(HauptFenster fenster)
    {
        var about = new NativeMenuItem("Über eifach gäbig - PDF");
        about.Click += (_, _) => fenster.UeberZeigen();
        NativeMenu.SetMenu(this, new NativeMenu { about });
    }
}

/// <summary>
/// Am Mac wartet der Start, bis das System eine aktive Anzeige meldet.
/// </summary>
internal static class Bildschirm
{
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern int CGGetActiveDisplayList(uint maximal, IntPtr liste, out uint anzahl);

    /// <summary>
    /// Wartet, bis eine aktive Anzeige da ist; schlägt die Abfrage fehl, wird
    /// nicht gewartet.
    /// </summary>
    public static void WarteAufAktiven()
    {
        // Nur am Mac gegen die AppKit-Liste geprüft; Windows und Linux fragen das
        // Betriebssystem nicht - eine nicht erreichbare DLL würfe Ausnahmen aus.
        if (!OperatingSystem.IsMacOS()) return;
        // With a zero maximum and no list, the call only reports how many displays are active. The
        // loop polls every 2 s while the call succeeds (returns 0) and the count is still 0. A
        // failing call ends the wait at once.
        while (CGGetActiveDisplayList(0, IntPtr.Zero, out var anzahl) == 0 && anzahl == 0)
            Thread.Sleep(2000);
    }
}
