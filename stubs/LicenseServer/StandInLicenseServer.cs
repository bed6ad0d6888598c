// Stand-in for the vendor's licence server, which can't be had here: an HttpListener on a loopback
// port that refuses every activation and deactivation with a message. It grants nothing, so no
// licence can be had through it.
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace LicenseServer;

public static class StandInLicenseServer
{
    /// <summary>The address config.json points the program at by default.</summary>
    public const string DefaultPrefix = "http://127.0.0.1:47801/";

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : DefaultPrefix;
        using var listener = Start(prefix);
        Console.WriteLine($"Stand-in licence server on {prefix}: it refuses every request. Press Enter to stop.");
        Console.ReadLine();
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(() => Serve(listener));
        return listener;
    }

    private static async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            var message = context.Request.Url?.AbsolutePath switch
            {
                "/activate" => "Activation refused: this stand-in licence server grants no licence.",
                "/deactivate" => "Deactivation refused: this stand-in licence server holds no activation to release.",
                _ => "Unknown request.",
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(new { ok = false, message });
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }
}
