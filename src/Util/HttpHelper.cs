using System;
using System.IO;
using System.Net;
using System.Text;

namespace NSEC.Core.Util
{
    public class RequestItem
    {
        public string URL;
        public string ContentType;
    }

    public class ResponseItem
    {
        public HttpStatusCode StatusCode;
        public string Html;
    }

    public class HttpHelper
    {
        /// <summary>
        /// An HTTP GET. Never throws: an error reply gives its status and body, a failed request
        /// a null body.
        /// </summary>
        public ResponseItem Request(RequestItem item)
        {
            // Returned even on failure: StatusCode then stays 0 and Html null.
            ResponseItem result = new ResponseItem();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL);
                request.Method = "GET";
                request.ContentType = item.ContentType;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Read(response, result);
                }
            }
            catch (WebException e)
            {
                // 4xx and 5xx replies raise WebException; their status and body are still read
                // here.
                if (e.Response is HttpWebResponse response)
                {
                    Read(response, result);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        private static void Read(HttpWebResponse response, ResponseItem result)
        {
            result.StatusCode = response.StatusCode;
            // The body is decoded as UTF-8 whatever charset the server names.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                result.Html = reader.ReadToEnd();
            }
        }
    }
}
