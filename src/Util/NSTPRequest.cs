/*
 * Values one request puts into its XML header, plus an optional body stream that the send path
 * closes.
 */
using System.IO;

namespace NSEC.Core.Util
{
    public class NSTPRequest
    {
        public int cmd;
        public string uid = "";
        public string session = "";
        public string uri = "";
        public string wid = "";
        public CompressionType reqCompType;
        public CompressionType resCompType;
        public Stream stream;
    }
}
