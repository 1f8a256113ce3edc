namespace NSEC.Core.Models.DLP
{
    /// <summary>
    /// Both enums declare no members, so any cast value has no name.
    /// </summary>
    public enum RulePermission
    {
    }

    public enum RuleOperation
    {
    }
}
