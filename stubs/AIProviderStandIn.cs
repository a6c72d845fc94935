// Stand-in for the AI provider's Messages API (the Anthropic endpoint the AI catalog wizard calls), whose servers
// can't be reached from here. It serves POST .../v1/messages on this machine at the address of the AI settings
// (ApiKeyStore.AnthropicEndpoint, default http://127.0.0.1:8765/v1/messages): it checks the key header, reads the
// PDF sent as a base64 document block, finds the connectors in the PDF's text with the program's offline pattern
// extractor and answers in the Messages API shape, the structured-output JSON in content[0].text. Errors come back
// as the API's {"error":{"message":...}} bodies.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeLor.Services;

namespace IxdeLor.Stubs;

public sealed class AIProviderStandIn : IDisposable
{
    private static AIProviderStandIn? _running;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public int Port { get; }

    private AIProviderStandIn(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Serves on a loopback port (0 picks a free one).</summary>
    public static AIProviderStandIn Start(int port = 0) => new(port);

    /// <summary>
    /// Starts the stand-in once when the endpoint names this machine and nothing else listens
    /// there; any other address is left alone.
    /// </summary>
    public static void StartFor(string endpoint)
    {
        if (_running != null || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsLoopback) return;
        try { _running = Start(uri.Port); }
        catch (SocketException) { /* the port is taken: something already serves it */ }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var (method, path, headers, body) = await ReadRequestAsync(stream);
            var (status, reply) = method == null ? (400, Error("invalid_request_error", "Malformed HTTP request."))
                : Handle(method, path, headers, body);
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\n" +
                       $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(bytes);
        }
    }

    private static async Task<(string? Method, string Path, Dictionary<string, string> Headers, byte[] Body)> ReadRequestAsync(NetworkStream stream)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new List<byte>();
        var one = new byte[1];
        // Reads up to the blank line that ends the header block.
        while (buffer.Count < 4 || buffer[^4] != '\r' || buffer[^3] != '\n' || buffer[^2] != '\r' || buffer[^1] != '\n')
        {
            if (await stream.ReadAsync(one) == 0 || buffer.Count > 64 * 1024) return (null, "", headers, []);
            buffer.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(buffer.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2) return (null, "", headers, []);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        int length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
        var body = new byte[length];
        int read = 0;
        while (read < length)
        {
            int got = await stream.ReadAsync(body.AsMemory(read));
            if (got == 0) break;
            read += got;
        }
        return (requestLine[0], requestLine[1], headers, body);
    }

    private static JObject Error(string type, string message) =>
        new() { ["type"] = "error", ["error"] = new JObject { ["type"] = type, ["message"] = message } };

    private static (int Status, JObject Reply) Handle(string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        if (method != "POST" || !path.EndsWith("/v1/messages", StringComparison.Ordinal))
            return (404, Error("not_found_error", $"No route for {method} {path}."));
        if (!headers.TryGetValue("x-api-key", out var key) || string.IsNullOrWhiteSpace(key))
            return (401, Error("authentication_error", "x-api-key header is required."));

        JObject request;
        try { request = JObject.Parse(Encoding.UTF8.GetString(body)); }
        catch (JsonException) { return (400, Error("invalid_request_error", "The request body is not JSON.")); }

        var document = request["messages"]?.SelectMany(m => m["content"] as JArray ?? new JArray())
            .FirstOrDefault(c => (string?)c["type"] == "document");
        var data = (string?)document?["source"]?["data"];
        if (data == null)
            return (400, Error("invalid_request_error", "The message carries no document block."));

        byte[] pdf;
        try { pdf = Convert.FromBase64String(data); }
        catch (FormatException) { return (400, Error("invalid_request_error", "The document data is not base64.")); }

        var pdfPath = Path.Combine(Path.GetTempPath(), "ixdelor-ai-" + Guid.NewGuid().ToString("N") + ".pdf");
        string text;
        try
        {
            File.WriteAllBytes(pdfPath, pdf);
            var extractor = new AIConnectorExtractorService();
            text = extractor.ExtractTextFromPdf(pdfPath);
        }
        finally { try { File.Delete(pdfPath); } catch (IOException) { } }

        var connectors = new JArray();
        foreach (var c in new AIConnectorExtractorService().ExtractWithPatterns(text))
        {
            connectors.Add(new JObject
            {
                ["partNumber"] = c.PartNumber,
                ["manufacturer"] = c.Manufacturer,
                ["description"] = c.Description,
                ["itemType"] = c.Type,
                ["positions"] = c.Positions,
                ["rows"] = c.Rows,
                ["gender"] = c.Gender,
                ["pinConfiguration"] = new JArray(c.PinConfiguration),
                ["mountingType"] = null,
                ["pitchMm"] = null,
                ["isSealed"] = null,
                ["voltageRating"] = null,
                ["currentRating"] = null,
                ["tempMinC"] = null,
                ["tempMaxC"] = null,
            });
        }
        var answer = new JObject { ["connectors"] = connectors };
        return (200, new JObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = request["model"],
            ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = answer.ToString(Formatting.None) }),
            ["stop_reason"] = "end_turn",
        });
    }
}
