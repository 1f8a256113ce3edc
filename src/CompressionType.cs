namespace NSEC.Core
{
    /// <summary>
    /// Body compression of an NSTP request or reply ("reqComp" and "resComp" in the header).
    /// </summary>
    public enum CompressionType
    {
        UnCompression = 0,
        GZip
    }
}
