namespace NSEC.Core.Services
{
    public enum ValueType
    {
        /// <summary>
        /// Null 0, Empty 1, NullOrEmpty 2; shares its name with System.ValueType.
        /// </summary>
        Null,
        Empty,
        NullOrEmpty
    }
}
