/*
 * Sends requests to a TS server and reads its replies over a TcpClient held by NSConnection, whose
 * receive timeout defaults to 15 seconds. Every exchange goes through TSSendRequestInternal. It
 * writes a 512-byte zero-padded XML request header and then the body in 4096-byte chunks,
 * compressing it first when reqCompType asks. It then reads a 512-byte XML response header, and
 * the len bytes after it go into memory or a cache file, decompressed when resComp asks. The
 * public helpers either reuse a given NSConnection or open one to ServIP on MasterPort and close
 * it afterwards. Failures come back as an error code, false or null rather than as exceptions.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.IO;
using NSEC.Core.PO;
namespace NSEC.Core.Util
{
    public class NSConnection : IDisposable
    {
        /// <summary>
        /// Uses a 15000 ms receive timeout.
        /// </summary>
        public NSConnection(String ip, int port)
        {
            Init(ip, port, 15000);
        }
        public NSConnection(String ip, int port, int timeout)
        {
            Init(ip, port, timeout);
        }
      


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose(false) releases nothing, so the socket is closed only through Dispose or Close.
        /// </summary>
        ~NSConnection()
        {
            Dispose(false);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.client != null)
                {
                    this.client.Close();
                    this.client = null;
                }
                if (this.stream != null)
                {
                    this.stream.Close();
                    this.stream = null;
                }
            }
        }

        /// <summary>
        /// A failed connect is swallowed and leaves both fields null. GetStream then returns null,
        /// and a later send through TSSendRequestInternal turns the resulting exception into
        /// TS_ERROR_EXCEPTION.
        /// </summary>
        private void Init(String ip, int port, int timeout)
        {
            try
            {
                this.client = new System.Net.Sockets.TcpClient(ip, port);
                this.client.ReceiveTimeout = timeout;
                this.stream = this.client.GetStream();
            }
            catch
            {
            }
        }
        public NetworkStream GetStream()
        {
            return this.stream;
        }
        /// <summary>
        /// A second call does nothing more, since Dispose nulls the fields it closes.
        /// </summary>
        public void Close()
        {
            this.Dispose();
        }


        private System.Net.Sockets.TcpClient client;
        private System.Net.Sockets.NetworkStream stream;

    }
    public static class NSTP
    {
        /// <summary>
        /// Copies the body into response.buffer and closes the body stream; buffer stays null when
        /// the server sent no body. The error stays TS_ERROR_UNHANDLE only if something throws
        /// before the internal result is read.
        /// </summary>
        public static NSTPResponse TSSendRequest(NSConnection con, NSTPRequest request)
        {
            // RESPONSE:
            // HEADER<ERROR,LEN>   BUFFER
            NSTPResponse response = new NSTPResponse();
            try
            {
                
                InternalResponse internalResponse = TSSendRequestInternal(con.GetStream(), request, null);

                response.error = internalResponse.error;
                if (internalResponse.stream != null)
                {
                    // The internal stream is left positioned after its last write, so it is
                    // rewound before copying.
                    internalResponse.stream.Seek(0, SeekOrigin.Begin);
                    response.buffer = new byte[internalResponse.stream.Length];
                    internalResponse.stream.Read(response.buffer, 0, (int)internalResponse.stream.Length);
                    internalResponse.stream.Close();
                }
            }
            catch (Exception)
            {

            }
            return response;
        }
        /// <summary>
        /// Opens a fresh connection for this single request and closes it afterwards.
        /// </summary>
        public static NSTPResponse TSSendRequest(NSTPRequest request)
        {
            NSTPResponse response = new NSTPResponse();
            NSConnection client = null;
            try
            {
                client = new NSConnection(AppProfile.ServIP, AppProfile.MasterPort);
               
                response = NSTP.TSSendRequest(client, request);
                

            }
            catch (Exception)
            {
            }
            if (client != null) client.Close();

            return response;
        }
        // 从指定的TS服务器引用文件到指定文件
        public static bool TSDownloadToFile(NSTPRequest req, String dst)
        {
            // Sends a caller-built request and streams the body straight into dst, returning true
            // only on TS_ERROR_SUCCESS. A response with len 0 creates no file, and an existing dst
            // is overwritten when a body arrives.
            bool result = false;
            NSConnection client = null;
            try
            {
                client = new NSConnection(AppProfile.ServIP, AppProfile.MasterPort);
                InternalResponse internalResponse = NSTP.TSSendRequestInternal(client.GetStream(), req, dst);
                if (internalResponse.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    result = true;
                }
                if (internalResponse.stream != null)
                {
                    // Closing this stream releases the FileStream on dst.
                    internalResponse.stream.Close();
                }
            }
            catch (Exception)
            {
            }
            if (client != null) client.Close();
            return result;
        }

        /// <summary>
        /// Leaves con open, so the caller can send more requests on it and must close it.
        /// </summary>
        public static bool TSDownloadFileToFile(NSConnection con, string uri, String dst,
            CompressionType resComp = CompressionType.UnCompression)
        {
            bool result = false;

            try
            {
                NSTPRequest request = new NSTPRequest();
                request.cmd = (Int32)CmdMap.TS_DOWNLOAD;
                request.uri = uri;
                request.resCompType = resComp;
                InternalResponse internalResponse = TSSendRequestInternal(con.GetStream(), request, dst);
                if (internalResponse.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    result = true;
                }

                if (internalResponse.stream != null)
                {
                    internalResponse.stream.Close();
                }
            }
            catch (Exception)
            {
            }

          
            return result;
        }
        public static bool TSDownloadFileToFile(string uri, String dst, 
            CompressionType resComp = CompressionType.UnCompression)
        {
            bool result = false;
            NSConnection client = null;
            try
            {
                client = new NSConnection(AppProfile.ServIP, AppProfile.MasterPort);

                result = TSDownloadFileToFile(client, uri, dst, resComp);
            }
            catch (Exception)
            {
            }
            if (client != null)
            {
                client.Close();
            }
            return result;
        }

        /// <summary>
        /// Returns null when the status is not TS_ERROR_SUCCESS or anything throws.
        /// </summary>
        public static byte[] TSDownloadFileToBuffer(string uri, 
            CompressionType resComp = CompressionType.UnCompression)
        {
            byte[] buffer = null;

            try
            {
                NSTPRequest request = new NSTPRequest();
                request.cmd = (Int32)CmdMap.TS_DOWNLOAD;
                request.uri = uri;
                request.resCompType = resComp;

                NSTPResponse response = TSSendRequest(request);
                if (response.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    // Strips a UTF-8 byte order mark (EF BB BF). An empty body leaves
                    // response.buffer null, which ends in a null return.
                    if(response.buffer.Length > 2 && response.buffer[0] == 0xEF && response.buffer[1] == 0xBB && response.buffer[2] == 0xBF)
                    {
                        buffer = new byte[response.buffer.Length - 3];
                        Array.Copy(response.buffer, 3, buffer, 0, response.buffer.Length - 3);
                    }
                    else
                        buffer = response.buffer;
                }
                
                // Writes the uri and status code to the debugger for every completed exchange,
                // successful or not.
                System.Diagnostics.Debugger.Log(0, null, $"{request.uri}-{response.error}");
            }
            catch (Exception )
            {
            }
         
            return buffer;
        }

        public static bool TSUploadFile(String file, string uri)
        {
            bool result = false;
            try
            {
                // The FileStream is handed to the request and closed by TSSendRequestInternal
                // whatever the outcome. A file that cannot be opened is logged and gives false.
                Stream stream = new FileStream(@file, FileMode.Open, FileAccess.Read, FileShare.Read);

                NSTPRequest request = new NSTPRequest();
                request.cmd = (Int32)CmdMap.TS_UPLOAD;
                request.uri = uri;
                request.stream = stream;
                NSTPResponse reponse = TSSendRequest(request);

                if (reponse.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    result = true;
                }

            }
            catch (Exception exp)
            {
                Logger.Log(LOG_LEVEL.ERROR, "UPLOADFILE_ERROR!!" + exp.StackTrace);
            }

            return result;
        }
        public static bool TSUploadFileFromBuffer(byte[] buffer, string uri)
        {
            bool result = false;
            try
            {
                // A null buffer makes the MemoryStream constructor throw, which gives false.
                Stream stream = new MemoryStream(buffer);
                NSTPRequest request = new NSTPRequest();
                request.cmd = (Int32)CmdMap.TS_UPLOAD;
                request.uri = uri;
                request.stream = stream;
                NSTPResponse reponse = TSSendRequest(request);

                if (reponse.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    result = true;
                }

            }
            catch (Exception)
            {
            }

            return result;
        }

        #region 私有辅助方法

        /// <summary>
        /// 创建请求数据，头部信息
        /// </summary>
        /// <param name="req"></param>
        /// <param name="buffer"></param>
        private static void BuildRequestHeader(NSTPRequest req, out byte[] buffer)
        {
            // The header is one <request> element whose attributes carry the command, body length,
            // ids, uri and both compression types; a 10000-byte body gives len "10000". An empty
            // uid is sent as "ffffffff", and the session comes from AppProfile.Token, or is empty
            // without a token.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("request");
            doc.AppendChild(root);

            try
            {
                root.SetAttribute("cmd", req.cmd.ToString());

                var len = req.stream == null ? 0L : req.stream.Length;
                root.SetAttribute("len", len.ToString());
                root.SetAttribute("wid", req.wid);
                root.SetAttribute("uri", req.uri);
                root.SetAttribute("reqComp", ((Int32)req.reqCompType).ToString());
                root.SetAttribute("resComp", ((Int32)req.resCompType).ToString());
                root.SetAttribute("uid", String.IsNullOrEmpty(req.uid) == true ? "ffffffff" : req.uid);
                root.SetAttribute("session", AppProfile.Token == null ? "" : AppProfile.Token.SessionID);

            }
            catch (Exception exp)
            {
                Logger.Log(LOG_LEVEL.ERROR, "GET_REQUEST_ERROR!!" + exp.Message);
            }

            // The XML is copied into a fixed 512-byte block whose unused tail stays zero. XML
            // longer than 512 bytes makes Array.Copy throw, which the caller turns into
            // TS_ERROR_EXCEPTION.
            byte[] header = new byte[512];
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(doc.InnerXml), 0, header, 0, Encoding.UTF8.GetBytes(doc.InnerXml).Length);
            buffer = header;
        }
        private static void ParseResponseHeader(byte[] header, ref InternalResponse res)
        {
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops the parser from fetching external resources named in the
            // reply.
            doc.XmlResolver = null;
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(header));

            XmlElement e = (XmlElement)doc.SelectSingleNode("response");

            // A missing or non-numeric error or len attribute throws, which the caller turns into
            // TS_ERROR_EXCEPTION. resComp is optional and keeps its default when absent.
            res.error = Int32.Parse(e.GetAttribute("error"));
            res.bufferLen = Int32.Parse(e.GetAttribute("len"));
            if (e.GetAttribute("resComp") != string.Empty)
            {
                res.resCompType = (CompressionType)Int32.Parse(e.GetAttribute("resComp"));
            }
        }
        /// <summary>
        /// Performs one full exchange on the given stream. With cache null or empty the body is
        /// kept in a MemoryStream; otherwise it is written to the file at that path. The request
        /// header goes out before the body and the response header is read before its body, because
        /// the len values in the headers are what delimit each body.
        /// </summary>
        private static InternalResponse TSSendRequestInternal(NetworkStream stream, NSTPRequest request, String cache)
        {
            InternalResponse response = new InternalResponse();

            try
            {
                byte[] buffer;
                #region 构建请求

                if(request.stream != null)
                {
                    if (request.reqCompType != CompressionType.UnCompression)
                    {
                        // Compression reads the whole body, compresses it, closes the original
                        // stream and swaps in a MemoryStream of the compressed bytes.
                        request.stream.Seek(0, SeekOrigin.Begin);
                        byte[] temp1 = new byte[request.stream.Length];
                        request.stream.Read(temp1, 0, (Int32)request.stream.Length);

                        byte[] temp2 = CompressionHelper.Compress(request.reqCompType, temp1);

                        request.stream.Close();

                        request.stream = new MemoryStream(temp2.Length);
                        request.stream.Write(temp2, 0, temp2.Length);
                    }
                }
                // The header's len is the size of the body as sent, after compression.
                BuildRequestHeader(request, out buffer);
                stream.Write(buffer, 0, buffer.Length);
                if(request.stream != null)
                {
                    // The swapped-in stream is left at its end after writing, hence the rewind.
                    request.stream.Seek(0, SeekOrigin.Begin);
                    int rsplit = 0;
                    // Sends chunks of at most 4096 bytes, so a 10000-byte body goes out as 4096,
                    // 4096 and 1808.
                    while (rsplit < request.stream.Length)
                    {
                        request.stream.Seek(rsplit, SeekOrigin.Begin);
                        int rplen = 4096;
                        if ((request.stream.Length - rsplit) < 4096)
                        {
                            rplen = (int)( request.stream.Length - rsplit );
                        }
                        var rbuf = new byte[rplen];
                        var rplen2 = request.stream.Read(rbuf, 0, rplen);
                        stream.Write(rbuf, 0, rplen2);
                        rsplit += rplen2;
                    }
             
                }
               

                #endregion

                #region 接收（服务器）响应

                // 读取头
                buffer = new byte[512];
                // Reads the fixed 512-byte response header, looping until all bytes have arrived.
                SocketHelper.StreamRead(stream, ref buffer, buffer.Length);

                ParseResponseHeader(buffer, ref response);

                // 报文
                if (response.bufferLen != 0)
                {
                    if (String.IsNullOrEmpty(cache) == true)
                    {
                        response.stream = new MemoryStream(response.bufferLen);
                    }
                    else
                    {
                        // FileMode.Create truncates an existing cache file.
                        response.stream = new FileStream(cache, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    }

                    int split = 0;
                    while (split < response.bufferLen)
                    {
                        var split_buffer = new byte[4096];
                        int len = 4096;
                        if ((response.bufferLen - split) < 4096)
                        {
                            len = response.bufferLen - split;
                        }
                        var read_len = stream.Read(split_buffer, 0, len);
                        // A zero-length read means the peer closed before sending len bytes, and
                        // the throw turns this into TS_ERROR_EXCEPTION.
                        if (read_len == 0)
                        {
                            throw new Exception();
                        }

                        response.stream.Write(split_buffer, 0, read_len);
                        split += read_len;
                    }

                    // Decompression reads everything back and rewrites the body from scratch,
                    // recreating any cache file. bufferLen then becomes the decompressed size, so
                    // a 1000-byte body that expands to 4000 bytes ends with bufferLen 4000.
                    if (response.resCompType != CompressionType.UnCompression 
                        && response.stream != null)
                    {
                        response.stream.Seek(0, SeekOrigin.Begin);
                        byte[] temp1 = new byte[response.stream.Length];
                        response.stream.Read(temp1, 0, (Int32)response.stream.Length);

                        byte[] temp2 = CompressionHelper.DeCompress(response.resCompType, temp1);

                        response.stream.Close();

                        if (String.IsNullOrEmpty(cache) == true)
                        {
                            response.stream = new MemoryStream(temp2.Length);
                        }
                        else
                        {
                            response.stream = new FileStream(cache, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                        }

                        response.stream.Write(temp2, 0, temp2.Length);
                        response.bufferLen = temp2.Length;
                    }
                }

                #endregion
            }
            catch (Exception exp)
            {
                // Any exception replaces the server's status with TS_ERROR_EXCEPTION. A response
                // stream opened before the failure is still returned, and the callers close it.
                Logger.Log(LOG_LEVEL.ERROR, "NSTP!TSSendRequest " + exp.Message + exp.StackTrace);
                response.error = NSTPError.TS_ERROR_EXCEPTION;
            }
            // The request body is closed on every path, so a caller cannot reuse it after sending.
            if (request.stream != null)
                request.stream.Close();
             
            return response;
        }

        #endregion
    }

}
