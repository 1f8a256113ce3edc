namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// Called with the length of each chunk received; returning false stops the download.
    /// </summary>
    public delegate bool DlDelegate(ref int len);
}
