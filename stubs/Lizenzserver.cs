// Stand-in for the licence server and the chat server (stubs/, not part of the program): the real
// servers cannot be had here and are never called. It runs on 127.0.0.1 only and refuses every
// licence and chat request with 403 {"fehler":"lizenz-unbekannt"}; the purchase poll gets
// {"bereit":false}. The program's code reaches it only through the parameters it already has:
// ProVerwaltung(server:), HauptVm.ProFuerTest and ClaudeChat(…, adresse).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraveRa.Stubs;

public sealed class Lizenzserver : IDisposable
{
    private readonly HttpListener _horcher = new();

    /// <summary>Die Adresse des Servers, ohne Schrägstrich am Ende.</summary>
    public string Adresse { get; }

    public Lizenzserver()
    {
        // A free port is asked of the system first, then the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Adresse = $"http://127.0.0.1:{port}";
        _horcher.Prefixes.Add(Adresse + "/");
        _horcher.Start();
        _ = Task.Run(Bedienen);
    }

    private async Task Bedienen()
    {
        while (_horcher.IsListening)
        {
            HttpListenerContext anfrage;
            try { anfrage = await _horcher.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var abholen = anfrage.Request.Url?.AbsolutePath == "/v1/pdf/abholen";
            var antwort = Encoding.UTF8.GetBytes(abholen ? "{\"bereit\":false}" : "{\"fehler\":\"lizenz-unbekannt\"}");
            anfrage.Response.StatusCode = abholen ? 200 : 403;
            anfrage.Response.ContentType = "application/json";
            await anfrage.Response.OutputStream.WriteAsync(antwort);
            anfrage.Response.Close();
        }
    }

    public void Dispose() => _horcher.Close();
}
