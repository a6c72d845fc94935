namespace ECUPinoutManager.Models
{
    /// <summary>The three connector views a picture can be set for.</summary>
    public enum ImageViewType
    {
        Front,
        Side,
        Isometric
    }

    /// <summary>What a search hit points at.</summary>
    public enum SearchResultType
    {
        Connector,
        Pin
    }
}
