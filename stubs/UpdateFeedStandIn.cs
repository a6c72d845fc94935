// Stand-in for the update feed: the release manifest and the installers on the update server,
// reached at UpdateConfig.ManifestUrl. It publishes on this machine the installers found in one
// folder (named IxdeLor_<version>.msix or .exe), with their size, date and SHA-256, and serves them
// for download. An empty or missing folder publishes no release.
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxdeLor.Stubs;

public static class UpdateFeedStandIn
{
    public const string ManifestName = "releases-windows.json";

    private static readonly Regex Installer = new(@"^IxdeLor_(\d+(?:\.\d+){1,3})\.(?:msix|exe)$", RegexOptions.IgnoreCase);

    public static void Start(string baseUrl, string folder) =>
        LoopbackHost.Map(baseUrl, "updates", request => Serve(baseUrl, folder, request));

    private static LoopbackReply Serve(string baseUrl, string folder, LoopbackRequest request)
    {
        var name = request.Path.Length > "updates/".Length ? request.Path["updates/".Length..] : "";
        if (name == ManifestName) return LoopbackReply.Json(200, Manifest(baseUrl, folder));
        var file = Path.Combine(folder, name);
        if (Installer.IsMatch(name) && File.Exists(file))
            return new LoopbackReply(200, "application/octet-stream", File.ReadAllBytes(file));
        return LoopbackReply.Json(404, "{\"error\":\"not found\"}");
    }

    private static string Manifest(string baseUrl, string folder)
    {
        var releases = !Directory.Exists(folder)
            ? new List<object>()
            : Directory.GetFiles(folder).Select(f => new FileInfo(f))
                .Select(f => (file: f, match: Installer.Match(f.Name)))
                .Where(x => x.match.Success)
                .Select(x => (object)new
                {
                    version = x.match.Groups[1].Value,
                    url = baseUrl + "updates/" + Uri.EscapeDataString(x.file.Name),
                    released = x.file.LastWriteTimeUtc.ToString("O"),
                    sizeBytes = x.file.Length,
                    sha256 = Sha256(x.file.FullName)
                })
                .ToList();
        return JsonSerializer.Serialize(new { releases });
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
