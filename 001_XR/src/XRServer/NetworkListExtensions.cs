using Unity.Collections;
using Unity.Netcode;
using XRServer;

namespace XRRemoteNetworking
{
    /// <summary>
    /// Copies a networked list of fixed strings (such as the additional experience ids of a model)
    /// into the plain string arrays the model loader takes and the NGOString arrays an RPC carries.
    /// </summary>
    public static class NetworkListExtensions
    {
        public static string[] ToArray(this NetworkList<FixedString64Bytes> list)
        {
            if (list == null || list.Count == 0)
                return System.Array.Empty<string>();

            var strings = new string[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                strings[i] = list[i].ToString();
            }
            return strings;
        }

        public static NGOString[] ToNGOArray(this NetworkList<FixedString64Bytes> list)
        {
            return list.ToArray().ToNGOArray();
        }
    }
}
