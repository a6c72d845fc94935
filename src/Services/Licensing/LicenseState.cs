namespace IxdeLor.Services.Licensing;

/// <summary>
/// What the startup check found: nobody signed in, a seat in use (a free trial included), or a
/// signed-in account the licence server refused.
/// </summary>
public enum LicenseState
{
    Unsigned,
    Active,
    Blocked
}

/// <summary>
/// The seat as the licence server last described it. Only Active and Offline allow use, and
/// Offline only until the grant's deadline.
/// </summary>
public enum SeatState
{
    SignedOut,
    Checking,
    Active,
    Offline,
    Unavailable,
    Occupied,
    Transferring,
    Transferred,
    SubscriptionRequired,
    TrialEnded,
    EmailUnverified,
    AccountUnavailable
}

/// <summary>
/// The outcome of one revalidation while the workspace is open.
/// </summary>
public enum RuntimeCheck
{
    Valid,
    Offline,
    // The server no longer grants this seat.
    StaleSeat,
    // The monotonic clock went backwards since the last check.
    ClockConflict
}

/// <summary>
/// Pinout manager features that need a licensed seat.
/// </summary>
public enum ProFeature
{
    MultipleProjects,
    UnlimitedConnectors,
    DocumentsTab,
    ExportExcel,
    ExportPdf
}
