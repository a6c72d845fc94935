using System.Net;
using System.Net.Sockets;
using IxdeLor.Stubs;

namespace IxdeLor.Tests.Licensing;

/// <summary>The licence stand-ins on a free loopback port, and a fresh folder for each test.</summary>
internal static class LocalStandIns
{
    private static readonly Lazy<string> _functions = new(() =>
    {
        var functions = FreeBase();
        LicenseServerStandIn.Start(functions);
        CheckoutStandIn.Start(functions);
        Environment.SetEnvironmentVariable("IXDELOR_LICENSE_SERVER", functions);
        SignInStandIn.Folder = TempFolder();
        return functions;
    });

    /// <summary>Points the licence setting at the stand-ins, starting them once.</summary>
    public static string Functions => _functions.Value;

    public static string FreeBase()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://localhost:{port}/";
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixdelor-licensing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
