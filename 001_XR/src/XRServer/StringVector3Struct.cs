/*
 * Serialises a string paired with a Vector3, the string first and then the vector; a null string
 * is logged and replaced by an empty one before it is serialised.
 */
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public struct StringVector3Struct : INetworkSerializable
    {
        public string StringValue;
        public Vector3 VectorValue;

        // INetworkSerializable
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            if (StringValue == null)
            {
                Debug.Log("[NETCODE] Null string for StringVector3Struct");
                StringValue = string.Empty;
            }

            serializer.SerializeValue(ref StringValue);
            serializer.SerializeValue(ref VectorValue);
        }
    }
}
