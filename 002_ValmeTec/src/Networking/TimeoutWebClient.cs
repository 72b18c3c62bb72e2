using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace Networking
{
    /// <summary>
    /// A WebClient whose requests time out after three seconds.
    /// </summary>
    class TimeoutWebClient : WebClient
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            result.Timeout = 3000;
            return result;
        }
    }
}
