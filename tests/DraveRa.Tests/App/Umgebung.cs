using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using DraveRa.App;
using DraveRa.App.Modelle;

[assembly: AvaloniaTestApplication(typeof(DraveRa.Tests.App.TestApp))]

namespace DraveRa.Tests.App;

/// <summary>Das Programm ohne Bildschirm: dieselbe App, dieselben Schriften.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DraveRa.App.App>()
        .UseSkia().WithInterFont().With(Schriften.Optionen())
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Beantwortet die Dateidialoge des Systems mit vorgegebenen Antworten.</summary>
public sealed class FalscheDateien : IDateiDienst
{
    public Queue<IReadOnlyList<string>> Pdfs { get; } = new();
    public Queue<IReadOnlyList<string>> Bilder { get; } = new();
    public Queue<string?> Ziele { get; } = new();
    public List<string> Links { get; } = [];
    public string? Kopiert { get; private set; }

    public Task<IReadOnlyList<string>> PdfsWaehlenAsync(string titel, bool mehrere) => Task.FromResult(Pdfs.Dequeue());
    public Task<IReadOnlyList<string>> BilderWaehlenAsync(string titel, bool mehrere) => Task.FromResult(Bilder.Dequeue());
    public Task<string?> BildWaehlenAsync() => Task.FromResult(Bilder.Dequeue().FirstOrDefault());
    public Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string ordner) => Task.FromResult(Ziele.Dequeue());
    public Task<string?> OrdnerWaehlenAsync(string titel) => Task.FromResult(Ziele.Dequeue());
    public void ImSystemZeigen(string pfad) { }
    public Task<string?> DateiWaehlenAsync(string titel) => Task.FromResult(Ziele.Dequeue());
    public Task<string?> SpeichernAlsAsync(string titel, string vorschlag, string ordner, string art) => Task.FromResult(Ziele.Dequeue());
    public void LinkOeffnen(string adresse) => Links.Add(adresse);
    public Task KopierenAsync(string text) { Kopiert = text; return Task.CompletedTask; }
}

/// <summary>Ein HauptVm, wie App.axaml.cs es baut, mit eigenem Datenordner und falschen Dialogen.</summary>
public sealed class Umgebung : IDisposable
{
    public string Ordner { get; } = Directory.CreateTempSubdirectory("dravera-").FullName;
    public FalscheDateien Dateien { get; } = new();
    public HauptVm Vm { get; }

    public Umgebung()
    {
        Vm = new HauptVm(Dateien, new Datenordner(Path.Combine(Ordner, "daten")));
        Befehl.UnerwarteterFehler = e => Vm.Warne($"Das hat nicht geklappt: {e.Message}");
    }

    /// <summary>Legt eine Datei in den Ordner der Umgebung.</summary>
    public string Datei(string name, byte[] inhalt)
    {
        var pfad = Path.Combine(Ordner, name);
        File.WriteAllBytes(pfad, inhalt);
        return pfad;
    }

    /// <summary>Öffnet ein PDF wie beim Start mit einer Datei als Argument.</summary>
    public async Task Oeffnen(byte[] pdf, string name = "probe.pdf")
        => await Vm.DateienOeffnenAsync([Datei(name, pdf)], zuletzt: true);

    /// <summary>Führt einen Befehl aus wie ein Klick und wartet, bis seine Arbeit fertig ist.</summary>
    public async Task Tun(Befehl befehl, object? parameter = null)
    {
        Assert.True(befehl.CanExecute(parameter), "Der Befehl ist gesperrt.");
        befehl.Execute(parameter);
        await Warten(() => Vm.Frei);
    }

    /// <summary>Lässt die Oberfläche laufen, bis die Bedingung gilt.</summary>
    public static async Task Warten(Func<bool> bis)
    {
        for (var i = 0; i < 3000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (bis()) { Dispatcher.UIThread.RunJobs(); return; }
            await Task.Delay(5);
        }
        Assert.Fail("Zeit abgelaufen.");
    }

    /// <summary>Der Text jeder Seite des offenen Dokuments.</summary>
    public string[] Texte() => Kern.Probe.Texte(Vm.Dok!.Daten);

    public void Dispose()
    {
        Vm.Dispose();
        try { Directory.Delete(Ordner, true); } catch (IOException) { }
    }
}
