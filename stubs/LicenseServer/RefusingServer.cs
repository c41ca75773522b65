// Stand-in for the PrilaRel licence server: it always refuses. Every POST to api/v1/activate or
// api/v1/trial gets a refusal (granted false) with a message in Russian; nothing is ever granted.
using System.Net;
using System.Text;

namespace LicenseServer;

public sealed class RefusingServer : IDisposable
{
    public const string Refusal = "Сервер лицензий (заглушка) отказывает в любой активации и пробном периоде.";

    private readonly HttpListener _listener = new();

    /// <summary>Starts listening on http://127.0.0.1:{port}/.</summary>
    public RefusingServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            var path = ctx.Request.Url!.AbsolutePath.Trim('/');
            bool known = ctx.Request.HttpMethod == "POST" && path is "api/v1/activate" or "api/v1/trial";
            ctx.Response.StatusCode = known ? 200 : 404;
            if (known)
            {
                var body = Encoding.UTF8.GetBytes(
                    "{\"granted\":false,\"kind\":\"Full\",\"trialEnd\":null,\"message\":\"" + Refusal + "\"}");
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
