namespace NSEC.Common
{
    /// <summary>
    /// How a computer reaches the server. A missing connection_type reads as T_ROUTER.
    /// </summary>
    public enum C_Type
    {
        T_ROUTER = 0,
        T_INTERNET
    }
}
