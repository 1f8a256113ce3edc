namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// Called with the bytes received so far; returning false stops the download.
    /// </summary>
    public delegate bool DlDelegate(ref int len);
}
