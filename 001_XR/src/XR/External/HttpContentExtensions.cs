/*
 * Deserializes an HTTP response body from XML, either into a generic type or into a Type chosen at
 * run time. Both methods read the content as a stream and parse it through an XmlReader built by
 * CreateReaderSettings, with a new XmlSerializer for each call.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace XR.External
{
    public static class HttpContentExtensions
    {
        public static async Task<T> ReadAsXMLAsync<T>(this HttpContent content)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            System.IO.Stream si = await content.ReadAsStreamAsync();
            using (XmlReader reader = XmlReader.Create(si, CreateReaderSettings()))
            {
                T ret = (T)xs.Deserialize(reader);
                return ret;
            }
        }

        public static async Task<object> ReadAsXMLAsync(this HttpContent content, System.Type type)
        {
            var xs = new XmlSerializer(type);
            System.IO.Stream si = await content.ReadAsStreamAsync();
            using (XmlReader reader = XmlReader.Create(si, CreateReaderSettings()))
            {
                var ret = xs.Deserialize(reader);
                return ret;
            }
        }

        /// <summary>
        /// DTDs are ignored and the resolver is null, so the parser loads no external resources
        /// while reading.
        /// </summary>
        private static XmlReaderSettings CreateReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
        }
    }
}
