// Stand-in for the Drive v3, Calendar v3 and People v1 calls the program makes. Not Google's code.
using System.Net;

namespace GoogleStandIn
{
    public sealed partial class GoogleStandInServer
    {
        private bool ServeApi(HttpListenerContext ctx, string path) => false;
    }
}
