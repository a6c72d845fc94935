using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Index entry of one saved checkpoint (checkpoint.json). Sha256 is the digest of the payload
/// file's raw bytes.
/// </summary>
public sealed record HarnessCheckpoint(Guid Id, Guid ProjectId, string ProjectName, string Label, DateTime Created, bool Automatic, string Sha256)
{
    /// <summary>Shown in the Revisions list, for example "2024-05-01 14:03 — Design review".</summary>
    [Newtonsoft.Json.JsonIgnore]
    public string Display => $"{Created.ToLocalTime():yyyy-MM-dd HH:mm} — {Label}{(Automatic ? " (automatic)" : "")}";
}

/// <summary>Background used when the harness is rendered on its own to an image.</summary>
public enum HarnessImageBackground
{
    Transparent,
    White
}
