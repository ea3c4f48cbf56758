/*
 * Reads command-line switches, then takes one of three paths. It serves MCP over standard input
 * and output, runs the self-test without a window, or sets up the data folder, error log and start
 * files and launches the Avalonia desktop app with the program's default font. The exit code comes
 * from whichever path ran.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using DraveRa.App.Modelle;

namespace DraveRa.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        string? ordner = null, ergebnis = null;
        var selbsttest = false;
        var startDateien = new List<string>();
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                // If no value follows, the guard fails and the switch falls to default, where its
                // leading dash keeps it from being taken as a file.
                case "--daten" when i + 1 < args.Length: ordner = args[++i]; break;
                case "--ergebnis" when i + 1 < args.Length: ergebnis = args[++i]; break;
                case "--selbsttest": selbsttest = true; break;
                // Werkzeug-Programm für Claude Code & Co.: spricht auf stdin/stdout MCP.
                case "--mcp":
                    Console.InputEncoding = System.Text.Encoding.UTF8;
                    // UTF-8 without byte order mark, immediate flush and bare line feeds, so each
                    // message reaches the client at once.
                    var mcpAus = new System.IO.StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
                    { AutoFlush = true, NewLine = "\n" };
                    DraveRa.Kern.Chat.Bruecke.McpServer(
                        new System.IO.StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false)),
                        mcpAus, typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0").GetAwaiter().GetResult();
                    // Returns before the data folder, error log or GUI exist; arguments after
                    // --mcp are never looked at.
                    return 0;
                default:
                    // PDFs, die beim Start als Argument übergeben werden.
                    if (!args[i].StartsWith('-') && args[i].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(args[i]))
                        startDateien.Add(args[i]);
                    break;
            }

        if (selbsttest)
            return Selbsttest.Laufen(ordner, ergebnis).GetAwaiter().GetResult();

        App.Daten = new Datenordner(ordner);
        App.StartDateien = startDateien;
        // The log path is fixed before the handlers are registered, so startup errors already land
        // in the data folder.
        Fehlerprotokoll.Festlegen(App.Daten.Pfad);
        Fehlerprotokoll.Anmelden();
        Bildschirm.WarteAufAktiven();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace()
        .With(Schriften.Optionen());
}
