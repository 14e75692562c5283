// Stand-in for the product's licence and update servers, which cannot be had here: one small HTTP
// server on 127.0.0.1. Every licence request is refused with an HTTP error and a message; the
// update address answers with the release record kept in a data file (release.json beside it).
using System.Net;
using System.Text;

namespace StandInServer;

public static class Server
{
    /// <summary>Serves on 127.0.0.1 at the port until the listener is stopped.</summary>
    public static HttpListener Start(int port, string release)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Serve(listener, release);
        return listener;
    }

    static async Task Serve(HttpListener listener, string release)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            var path = context.Request.Url!.AbsolutePath;
            var (status, text) = path.StartsWith("/license/")
                ? (403, """{"message":"The licence server refused the request: this server is a stand-in and accepts no licence."}""")
                : path == "/update.json" && File.Exists(release) ? (200, File.ReadAllText(release))
                : (404, """{"message":"Not found."}""");
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>Arguments: the port (8787 when none), and the release record (release.json beside the server when none).</summary>
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
        var release = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "release.json");
        using var listener = Start(port, release);
        Console.WriteLine($"Licence and update stand-in on http://127.0.0.1:{port}/ (release record: {release})");
        Thread.Sleep(Timeout.Infinite);
    }
}
