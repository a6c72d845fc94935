namespace ECUPinoutManager.Services;

/// <summary>A saved login: e-mail and refresh token.</summary>
public class SavedCredentials
{
    /// <summary>
    /// Neither property has an initializer, so both stay null until set.
    /// </summary>
    public string Email { get; set; }
    public string RefreshToken { get; set; }
}
