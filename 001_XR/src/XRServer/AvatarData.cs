using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// How a user appears to the others: name, colour, body parts, headwear, eyewear and the
    /// device they use. It is an unmanaged value so a NetworkVariable can hold and compare it, so
    /// the name is kept in a fixed-size UTF-8 buffer (at most 125 bytes) behind a string property.
    /// </summary>
    public struct AvatarData : INetworkSerializable
    {
        private FixedString128Bytes _userName;

        public Color colour;
        public bool isMale;
        public DevicePlatform devicePlatform;
        public AvatarEyewear eyewear;
        public AvatarHeadwear headwear;
        public AvatarBody body;

        /// <summary>
        /// A name longer than the buffer is refused with an exception, as the fixed string does.
        /// </summary>
        public string userName
        {
            get => _userName.ToString();
            set => _userName = new FixedString128Bytes(value ?? string.Empty);
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref _userName);
            serializer.SerializeValue(ref colour);
            serializer.SerializeValue(ref isMale);
            serializer.SerializeValue(ref devicePlatform);
            serializer.SerializeValue(ref eyewear);
            serializer.SerializeValue(ref headwear);
            serializer.SerializeValue(ref body);
        }

        public override string ToString()
        {
            return $"{userName} ({devicePlatform}, {body}, {headwear}, {eyewear}, {(isMale ? "male" : "female")}, {colour})";
        }
    }
}
