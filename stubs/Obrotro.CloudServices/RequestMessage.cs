// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// the request (HTTP method and URI) that a CC auth service key is signed over.
using System;

namespace Obrotro.CloudServices.Security.CCAuth.Net
{
    public enum RequestMethod
    {
        Connect,
        Put,
        POST
    }

    public class RequestMessage : IDisposable
    {
        public RequestMethod Method { get; set; }

        public string Uri { get; set; }

        public void Dispose()
        {
        }
    }
}
