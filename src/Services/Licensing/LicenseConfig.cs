namespace IxdeLor.Services.Licensing;

public static class LicenseConfig
{
    public const string ApiKey = "YOUR_FIREBASE_API_KEY";
    public const string ProjectId = "your-firebase-project-id";
    private const string LiveSessionEndpoint = "https://functions.example/licenseSession";
    public static string SessionEndpoint => LiveSessionEndpoint;
    public const int HeartbeatMs = 60000;
    public const int MaximumGrantMs = 300000;
    public const int SafetyMarginMs = 10000;
    public const int RequestTimeoutMs = 20000;
    public const string CheckoutEndpoint = "https://functions.example/preparePaddleCheckout";
    public const string CheckoutPageUrl = "https://www.product.example/checkout.html";
    public const string PresenceEndpoint = "https://functions.example/projectPresence";
    public const string VerificationEmailEndpoint = "https://functions.example/sendVerificationEmail";
}
