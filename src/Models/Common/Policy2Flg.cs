namespace NSEC.Core.Models.Common
{
    public enum Policy2Flg
    {
        /// <summary>
        /// By position Default is 0, Insert 1, Update 2; reordering changes them.
        /// </summary>
        Default,
        Insert,
        Update
    }
}
