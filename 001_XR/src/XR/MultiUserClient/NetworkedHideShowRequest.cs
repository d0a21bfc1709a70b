namespace XR.MultiUserClient
{
    /// <summary>
    /// One request to show or hide a part, by its instance name. In a hide/show state each request
    /// is written as its network string, "1,name" to show or "0,name" to hide, and the requests
    /// are separated by '|'. A request to show with an empty name stands for showing every part.
    /// </summary>
    public class NetworkedHideShowRequest
    {
        private const char Separator = ',';

        public bool Show { get; }
        public string PartName { get; }

        public NetworkedHideShowRequest(bool visibility, string instanceName)
        {
            Show = visibility;
            PartName = instanceName ?? string.Empty;
        }

        /// <summary>
        /// Reads a request from its network string; null when the text is not one.
        /// </summary>
        public static NetworkedHideShowRequest GetRequestFromNetworkString(string networkString)
        {
            if (string.IsNullOrEmpty(networkString) || networkString.Length < 2 || networkString[1] != Separator)
                return null;

            switch (networkString[0])
            {
                case '1':
                    return new NetworkedHideShowRequest(true, networkString.Substring(2));
                case '0':
                    return new NetworkedHideShowRequest(false, networkString.Substring(2));
                default:
                    return null;
            }
        }

        /// <summary>
        /// The network string of this request.
        /// </summary>
        public override string ToString()
        {
            return (Show ? "1" : "0") + Separator + PartName;
        }
    }
}
