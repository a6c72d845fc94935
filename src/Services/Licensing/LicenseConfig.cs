namespace IxdeLor.Services.Licensing;

public static class LicenseConfig
{
    public const string ApiKey = "YOUR_FIREBASE_API_KEY";
    public const string ProjectId = "your-firebase-project-id";
    private const string LiveSessionEndpoint = "https://functions.example/licenseSession";
    /// <summary>
    /// The licence functions' address is a setting: the IXDELOR_LICENSE_SERVER environment
    /// variable. Unset, it is this machine, where the stand-ins in stubs/ answer.
    /// </summary>
    public const string LocalFunctions = "http://localhost:47615/";
    public static string Functions => Environment.GetEnvironmentVariable("IXDELOR_LICENSE_SERVER") is { Length: > 0 } url
        ? url.TrimEnd('/') + "/" : LocalFunctions;
    public static string SessionEndpoint => Functions + "licenseSession";
    /// <summary>
    /// The monitor starts a recheck once this many milliseconds pass since the last one began, so
    /// once a minute.
    /// </summary>
    public const int HeartbeatMs = 60000;
    public const int MaximumGrantMs = 300000;
    public const int SafetyMarginMs = 10000;
    public const int RequestTimeoutMs = 20000;
    public static string CheckoutEndpoint => Functions + "preparePaddleCheckout";
    public const string CheckoutPageUrl = "https://www.product.example/checkout.html";
    public static string PresenceEndpoint => Functions + "projectPresence";
    public static string VerificationEmailEndpoint => Functions + "sendVerificationEmail";
}
