// The web service stand-in's guides, scans and documents, panoramas (see WebService.cs).
using System.Collections.Specialized;
using System.Net;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Listings(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            return null;
        }
    }
}
