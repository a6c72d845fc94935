// Plumbing of the local stand-ins (it replaces nothing by itself): one HttpListener on this
// machine's loopback address for each base address, which hands every request to the stand-in
// mapped to the first segment of its path. The stand-ins that use it are LicenseServerStandIn,
// CheckoutStandIn, UpdateFeedStandIn and AIProviderStandIn.
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace IxdeLor.Stubs;

public sealed record LoopbackRequest(string Path, string Authorization, string Body, NameValueCollection Headers);

public sealed record LoopbackReply(int Status, string ContentType, byte[] Body)
{
    public static LoopbackReply Json(int status, string json) =>
        new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
}

public static class LoopbackHost
{
    private static readonly Dictionary<string, Dictionary<string, Func<LoopbackRequest, LoopbackReply>>> _hosts = new();

    /// <summary>
    /// Answers requests under baseUrl + route with handler. The base address must end with '/'.
    /// When the address is already taken (another copy of the program serves it), nothing is
    /// started here and that copy answers instead.
    /// </summary>
    public static void Map(string baseUrl, string route, Func<LoopbackRequest, LoopbackReply> handler)
    {
        lock (_hosts)
        {
            if (!_hosts.TryGetValue(baseUrl, out var routes))
            {
                var listener = new HttpListener();
                listener.Prefixes.Add(baseUrl);
                try { listener.Start(); }
                catch (HttpListenerException) { return; }
                _hosts[baseUrl] = routes = new(StringComparer.OrdinalIgnoreCase);
                var basePath = new Uri(baseUrl).AbsolutePath;
                _ = Task.Run(() => ServeAsync(listener, basePath, routes));
            }
            routes[route] = handler;
        }
    }

    private static async Task ServeAsync(HttpListener listener, string basePath,
        Dictionary<string, Func<LoopbackRequest, LoopbackReply>> routes)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context, basePath, routes));
        }
    }

    private static void Answer(HttpListenerContext context, string basePath,
        Dictionary<string, Func<LoopbackRequest, LoopbackReply>> routes)
    {
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            path = (path.StartsWith(basePath, StringComparison.Ordinal) ? path[basePath.Length..] : path).Trim('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Func<LoopbackRequest, LoopbackReply>? handler;
            lock (_hosts) routes.TryGetValue(path.Split('/')[0], out handler);
            var reply = handler?.Invoke(new LoopbackRequest(path, context.Request.Headers["Authorization"] ?? "", body,
                            context.Request.Headers))
                        ?? LoopbackReply.Json(404, "{\"error\":{\"status\":\"NOT_FOUND\",\"message\":\"Nothing is served here.\"}}");
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body);
            context.Response.Close();
        }
        catch (Exception)
        {
            try { context.Response.Abort(); } catch { }
        }
    }
}
