using System;

namespace NSEC.Core.Util
{
    public static class GetDomain
    {
        /// <summary>
        /// The host of a URL given with or without a scheme; null when there is none.
        /// </summary>
        public static string GetDomainFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            url = url.Trim();
            if (!url.Contains("://"))
            {
                url = "http://" + url;
            }
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Host.Length > 0 ? uri.Host : null;
        }
    }
}
