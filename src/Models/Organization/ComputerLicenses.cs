namespace NSEC.Core.Models.Organization
{
    /// <summary>
    /// Declares no members; no value has a name.
    /// </summary>
    public enum ComputerLicenses
    {
    }
}
