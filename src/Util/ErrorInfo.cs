namespace NSEC.Core.Util
{
    public class ErrorInfo
    {
        public enum ErrorCodes
        {
            /// <summary>
            /// Only success, 0, has a name here.
            /// </summary>
            ERR_SUCCESS = 0
        }
    }
}
