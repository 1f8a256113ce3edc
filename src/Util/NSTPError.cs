/*
 * Status codes read from a response header's error attribute; TS_ERROR_EXCEPTION is also set
 * locally.
 */
namespace NSEC.Core.Util
{
    public static class NSTPError
    {
        public static int TS_ERROR_SUCCESS = 0;
        public static int TS_ERROR_UNHANDLE = 1;
        public static int TS_ERROR_DATABASE = 2;
        public static int TS_ERROR_FILENOTFOUND = 3;
        public static int TS_ERROR_EXCEPTION = 4;
    }
}
