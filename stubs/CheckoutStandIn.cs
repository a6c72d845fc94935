// Stand-in for the checkout service: the hosted function preparePaddleCheckout, reached at
// LicenseConfig.CheckoutEndpoint, that prepares a subscription payment. It answers unpaid: no
// checkout is prepared and no payment can be taken on this machine.
namespace IxdeLor.Stubs;

public static class CheckoutStandIn
{
    public static void Start(string baseUrl) => LoopbackHost.Map(baseUrl, "preparePaddleCheckout", Prepare);

    private static LoopbackReply Prepare(LoopbackRequest request) =>
        LoopbackReply.Json(400, "{\"error\":{\"status\":\"FAILED_PRECONDITION\",\"message\":\"No payment can be taken on this computer, so the subscription stays unpaid.\"}}");
}
