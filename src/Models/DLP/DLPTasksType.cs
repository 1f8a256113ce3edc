namespace NSEC.Core.Models.DLP
{
    /// <summary>
    /// Stored as int in tbl_des_tasks.type.
    /// </summary>
    public enum DLPTasksType
    {
        Encryption = 0,
        Decryption = 1
    }
}
