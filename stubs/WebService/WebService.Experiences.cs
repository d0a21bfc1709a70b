// The web service stand-in's experiences, outputs, model items, the layout library (see WebService.cs).
using System.Collections.Specialized;
using System.Net;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Experiences(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            return null;
        }
    }
}
