// Stand-in for FSLib.Network.Http, which can't be had here: only the members that src/ calls,
// handing on to System.Net.
using System.IO;
using System.Net;

namespace FSLib.Network.Http
{
    public enum HttpMethod
    {
        Get
    }

    public class HttpSetting
    {
        // When on, the library rewrites tokens in the URL; this stand-in always sends the URL as written.
        public bool EnableUrlTokenIdentitier { get; set; }
    }

    public class HttpClient
    {
        public HttpSetting Setting { get; } = new HttpSetting();

        public HttpContext<T> Create<T>(HttpMethod method, string url)
        {
            return new HttpContext<T>(method, url);
        }
    }

    public class HttpContext<T>
    {
        private readonly HttpWebRequest request;
        private bool valid;

        public T Result { get; private set; }

        internal HttpContext(HttpMethod method, string url)
        {
            request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString().ToUpperInvariant();
        }

        public void SetRequestContentType(string contentType)
        {
            request.ContentType = contentType;
        }

        /// <summary>
        /// Sends the request; a failure leaves the context invalid rather than throwing.
        /// </summary>
        public void Send()
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Result = (T)(object)reader.ReadToEnd();
                    valid = true;
                }
            }
            catch (WebException)
            {
                valid = false;
            }
        }

        public bool IsValid()
        {
            return valid;
        }
    }
}
