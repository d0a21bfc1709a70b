// The web service stand-in's comments and checklists (see WebService.cs).
using System.Collections.Specialized;
using System.Net;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Comments(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            return null;
        }
    }
}
