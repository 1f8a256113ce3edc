namespace NSEC.Core.Models.Others
{
    /// <summary>
    /// What LocalConfig.IPorWID holds: a literal IP, a private domain id or a public host name.
    /// </summary>
    public enum IPServerType
    {
        IP = 0,
        PrivateDomain,
        PublicDomain
    }
}
