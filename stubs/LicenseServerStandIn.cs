// Stand-in for the licence server: the hosted functions licenseSession (seat sessions and
// heartbeats), projectPresence (who else has a project open) and sendVerificationEmail, reached at
// LicenseConfig.Functions. It answers on this machine and refuses every seat, every presence and
// every e-mail, so the program stays at the sign-in window.
using System.Text.Json;

namespace IxdeLor.Stubs;

public static class LicenseServerStandIn
{
    public static void Start(string baseUrl)
    {
        LoopbackHost.Map(baseUrl, "licenseSession", Session);
        LoopbackHost.Map(baseUrl, "projectPresence", Refuse);
        LoopbackHost.Map(baseUrl, "sendVerificationEmail", Refuse);
    }

    /// <summary>
    /// An unsigned request is refused as unauthenticated. A signed one is told that the account
    /// has no subscription; one asking for a free trial is told its e-mail is unverified, and no
    /// verification e-mail can be sent from here.
    /// </summary>
    private static LoopbackReply Session(LoopbackRequest request)
    {
        if (!request.Authorization.StartsWith("Bearer ", StringComparison.Ordinal) || request.Authorization.Length <= 7)
            return LoopbackReply.Json(401, "{\"error\":{\"status\":\"UNAUTHENTICATED\",\"message\":\"Sign in first.\"}}");
        bool trial;
        try
        {
            using var document = JsonDocument.Parse(request.Body);
            trial = document.RootElement.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("trial", out var t) && t.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return LoopbackReply.Json(400, "{\"error\":{\"status\":\"INVALID_ARGUMENT\",\"message\":\"The request is not JSON.\"}}");
        }
        var status = trial ? "emailUnverified" : "subscriptionRequired";
        return LoopbackReply.Json(200, "{\"result\":{\"status\":\"" + status + "\",\"retryAfterMs\":30000}}");
    }

    private static LoopbackReply Refuse(LoopbackRequest request) =>
        LoopbackReply.Json(403, "{\"error\":{\"status\":\"PERMISSION_DENIED\",\"message\":\"This computer's licence server grants nothing.\"}}");
}
