/*
 * Result of one request: a status code, initially TS_ERROR_UNHANDLE, and the body bytes.
 */
namespace NSEC.Core.Util
{
    public class NSTPResponse
    {
        public int error = NSTPError.TS_ERROR_UNHANDLE;
        public byte[] buffer;
    }
}
