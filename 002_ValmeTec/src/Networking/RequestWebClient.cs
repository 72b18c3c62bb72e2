/*
 * WebClient whose requests time out after 30000 milliseconds, that is 30 seconds, instead of the
 * WebRequest default.
 */
namespace ValmeTec.Networking
{
    using System;
    using System.Net;

    internal class RequestWebClient : WebClient
    {
        // Methods
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 30000;
            return request;
        }
    }
}
