namespace IxdeLor.Services;

/// <summary>
/// Raised when a KiCad project cannot be imported.
/// </summary>
public sealed class KiCadImportException : Exception
{
    /// <summary>
    /// Takes only a message, so no inner exception is kept.
    /// </summary>
    public KiCadImportException(string message) : base(message)
    {
    }
}
