/*
 * Carries a response's status, compression type, body length and body stream.
 */
using System.IO;
namespace NSEC.Core.Util
{
    public class InternalResponse
    {
        public int error = NSTPError.TS_ERROR_UNHANDLE;
        public CompressionType resCompType;
        public int bufferLen;
        public Stream stream;
    }
}
