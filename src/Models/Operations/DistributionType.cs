namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// Stored as int in tbl_om_distribution.
    /// </summary>
    public enum DistributionType
    {
        File,
        Application,
        Patch
    }
}
