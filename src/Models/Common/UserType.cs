namespace NSEC.Core.Models.Common
{
    public enum UserType
    {
        /// <summary>
        /// Values follow declaration order: Des 0, Nis 1, Both 2.
        /// </summary>
        Des,
        Nis,
        Both
    }
}
