// Stand-in for the AI provider's Messages API (the Anthropic endpoint the AI catalog wizard calls), whose servers
// can't be reached from here. It answers at the endpoint of the AI settings (ApiKeyStore.AnthropicEndpoint, default
// http://localhost:8765/v1/messages) when that names this machine, through LoopbackHost: it checks the key header,
// reads the PDF sent as a base64 document block, finds the connectors in the PDF's text with the program's offline
// pattern extractor and answers in the Messages API shape, the structured-output JSON in content[0].text. Errors come
// back as the API's {"error":{"message":...}} bodies.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeLor.Services;

namespace IxdeLor.Stubs;

public static class AIProviderStandIn
{
    /// <summary>
    /// Answers at the endpoint when it names this machine; any other address is left alone. The
    /// endpoint's last path segment is the route under its folder ("messages" under .../v1/).
    /// </summary>
    public static void StartFor(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsLoopback) return;
        LoopbackHost.Map(new Uri(uri, ".").ToString(), uri.Segments[^1].Trim('/'), Handle);
    }

    private static LoopbackReply Error(int status, string type, string message) => LoopbackReply.Json(status,
        new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = type, ["message"] = message } }.ToString(Formatting.None));

    private static LoopbackReply Handle(LoopbackRequest http)
    {
        if (string.IsNullOrWhiteSpace(http.Headers["x-api-key"]))
            return Error(401, "authentication_error", "x-api-key header is required.");

        JObject request;
        try { request = JObject.Parse(http.Body); }
        catch (JsonException) { return Error(400, "invalid_request_error", "The request body is not JSON."); }

        var document = request["messages"]?.SelectMany(m => m["content"] as JArray ?? new JArray())
            .FirstOrDefault(c => (string?)c["type"] == "document");
        var data = (string?)document?["source"]?["data"];
        if (data == null)
            return Error(400, "invalid_request_error", "The message carries no document block.");

        byte[] pdf;
        try { pdf = Convert.FromBase64String(data); }
        catch (FormatException) { return Error(400, "invalid_request_error", "The document data is not base64."); }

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
        return LoopbackReply.Json(200, new JObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = request["model"],
            ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = answer.ToString(Formatting.None) }),
            ["stop_reason"] = "end_turn",
        }.ToString(Formatting.None));
    }
}
