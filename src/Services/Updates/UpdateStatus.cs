namespace IxdeLor.Services.Updates;

/// <summary>What one check of the release manifest found.</summary>
public enum UpdateStatus
{
    NotConfigured,
    CheckFailed,
    UpToDate,
    UpdateAvailable,
    // Newer releases exist, but all were released after the licence's update period ended.
    BlockedByEntitlement
}
