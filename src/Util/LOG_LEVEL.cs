namespace NSEC.Core.Util
{
    public enum LOG_LEVEL
    {
        /// <summary>
        /// INFO is 0 and ERROR 1 by declaration order.
        /// </summary>
        INFO,
        ERROR
    }
}
