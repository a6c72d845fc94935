/*
 * Turns a checkout result JSON into a record of environment, token, price, user, checkout id and
 * email, and builds the checkout page link from those values. Parse returns null for malformed
 * JSON or for any field that fails IsValid, so every record it returns has passed those checks.
 * RefusalMessage reads an "error" object and passes its message through only for an accepted
 * status.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxdeLor.Services.Licensing;

public sealed record PaddleCheckout(string Environment, string Token, string PriceId,
    string UserId, string CheckoutId, string Email)
{
    public static PaddleCheckout? Parse(string json)
    {
        // This local version shadows the class-level Text and checks for an object first, because
        // customData or customer may be missing and leave a default element. Missing values become
        // "", which then fails IsValid.
        static string Text(JsonElement parent, string name) =>
            parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : "";
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("result", out JsonElement result)
                || result.ValueKind != JsonValueKind.Object) return null;
            result.TryGetProperty("customData", out JsonElement custom);
            result.TryGetProperty("customer", out JsonElement customer);
            var value = new PaddleCheckout(
                Text(result, "environment"), Text(result, "token"), Text(result, "priceId"),
                Text(custom, "uid"), Text(custom, "checkoutId"), Text(customer, "email"));
            // Returns null rather than a partial record, so no unchecked fields reach the caller.
            return value.IsValid ? value : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The token prefix must match the environment: "sandbox" needs "test_" and "live" needs
    /// "live_", each followed by 10 to 80 letters or digits. A price id is "pri_" plus exactly 26
    /// lowercase letters or digits, and a checkout id is exactly 48 lowercase hex digits.
    /// </summary>
    private bool IsValid =>
        Environment is "live" or "sandbox"
        && Regex.IsMatch(Token,
            Environment == "live" ? "^live_[A-Za-z0-9]{10,80}$" : "^test_[A-Za-z0-9]{10,80}$")
        && Regex.IsMatch(PriceId, "^pri_[a-z0-9]{26}$")
        && Regex.IsMatch(UserId, "^[A-Za-z0-9]{1,128}$")
        && Regex.IsMatch(CheckoutId, "^[a-f0-9]{48}$")
        && Email.Contains('@');

    /// The website's checkout page; every value is escaped on its own so no one may add another.
    public string Link() =>
        "https://www.checkout-site.example/checkout.html#" + string.Join("&",
            new[] { ("env", Environment), ("token", Token), ("price", PriceId),
                    ("uid", UserId), ("checkout", CheckoutId), ("email", Email) }
                .Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));

    /// A problem's own message is shown only for one of three callable statuses.
    public static string? RefusalMessage(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("error", out JsonElement error)
                || error.ValueKind != JsonValueKind.Object) return null;
            string? status = Text(error, "status");
            // Any other status, or none, returns null.
            if (status is not ("ALREADY_EXISTS" or "FAILED_PRECONDITION" or "INVALID_ARGUMENT")) return null;
            string? message = Text(error, "message");
            // Blank messages and messages over 300 characters are dropped.
            return string.IsNullOrWhiteSpace(message) || message.Length > 300 ? null : message;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null for a missing or non-string property.
    /// </summary>
    internal static string? Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
