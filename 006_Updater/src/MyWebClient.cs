using System;
using System.Net;

namespace Updater
{
    /// <summary>
    /// WebClient that remembers the final address (after redirects) of the last response.
    /// </summary>
    public class MyWebClient : WebClient
    {
        public Uri ResponseUri { get; private set; }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = base.GetWebResponse(request);
            ResponseUri = response?.ResponseUri;
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            var response = base.GetWebResponse(request, result);
            ResponseUri = response?.ResponseUri;
            return response;
        }
    }
}
