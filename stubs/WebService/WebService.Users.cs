// The web service stand-in's users, avatars, anchors, user connections (see WebService.cs).
using System.Collections.Specialized;
using System.Net;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Users(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            return null;
        }
    }
}
