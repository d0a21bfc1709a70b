/*
 * Registers with Unity Netcode a serializer and an equality checker for each value type held in a
 * network variable. Each type gets one pair of calls. The serializer is chosen by how the type is
 * laid out and written. The equality checker is chosen by how the type is compared, and the
 * library uses it to decide whether a new value differs from the old one.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
#pragma warning disable 162
#pragma warning disable 219
#pragma warning disable 414
#pragma warning disable 618
#pragma warning disable 1591
namespace __GEN {
    internal class NetworkVariableSerializationHelper
    {
        /// <summary>
        /// Because of this attribute, Unity calls the static method by itself at load time, so no
        /// code needs to call it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization()
        {
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_FixedString<global::Unity.Collections.FixedString128Bytes>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedIEquatable<global::Unity.Collections.FixedString128Bytes>();
            // Plain unmanaged values such as float, Vector3 and bool are copied byte for byte and
            // compared through their IEquatable implementation.
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<float>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedIEquatable<float>();
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<global::UnityEngine.Vector3>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedIEquatable<global::UnityEngine.Vector3>();
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<bool>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedIEquatable<bool>();
            // These types are also copied byte for byte, but they are compared by raw value with
            // ValueEquals rather than through IEquatable.
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<global::XRServer.ExperienceType>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedValueEquals<global::XRServer.ExperienceType>();
            // NGOString is managed, so it is written by its own INetworkSerializable code and
            // compared with its managed IEquatable implementation.
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_ManagedINetworkSerializable<global::XRServer.NGOString>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_ManagedIEquatable<global::XRServer.NGOString>();
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_FixedString<global::Unity.Collections.FixedString64Bytes>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedIEquatable<global::Unity.Collections.FixedString64Bytes>();
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<global::XRServer.LaserVisualState>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedValueEquals<global::XRServer.LaserVisualState>();
            // AvatarData is unmanaged, but it writes itself through INetworkSerializable instead
            // of a raw byte copy.
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedINetworkSerializable<global::XRServer.AvatarData>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedValueEquals<global::XRServer.AvatarData>();
            NetworkVariableSerializationTypedInitializers.InitializeSerializer_UnmanagedByMemcpy<global::XRServer.CommentsPermissions>();
            NetworkVariableSerializationTypedInitializers.InitializeEqualityChecker_UnmanagedValueEquals<global::XRServer.CommentsPermissions>();
        }
    }
}
