/*
 * Checks that NetworkVariable values of the program's types survive a Netcode write and read, and
 * that assigning an equal value neither raises OnValueChanged nor marks the variable dirty. xUnit
 * builds a new instance for each test, so the constructor runs the serializer registration before
 * every test. Each test then uses Send to write a host variable into a buffer and read it into a
 * fresh client variable. It compares the values, or their string forms.
 */
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using XRServer;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>__GEN registers the NetworkVariable serializers at load; the registered types then cross the wire intact.</summary>
    public class NetworkVariableSerializationTests : EngineTest
    {
        public NetworkVariableSerializationTests()
        {
            // What the engine does at load for a [RuntimeInitializeOnLoadMethod].
            var helper = typeof(AvatarData).Assembly.GetType("__GEN.NetworkVariableSerializationHelper", true);
            // The method is static and takes no parameters, so Invoke gets a null target and null
            // arguments.
            helper.GetMethod("InitializeSerialization", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>Writes the host's variable as Netcode sends it and reads it into a client's copy.</summary>
        static NetworkVariable<T> Send<T>(NetworkVariable<T> host, NetworkVariable<T> client)
        {
            // The buffer starts at 64 bytes and may grow only to 4096, so a value whose encoding
            // is larger cannot be written.
            var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
            host.WriteField(writer);
            // The reader is built from the bytes the writer holds, so the client reads exactly
            // what WriteField produced and its earlier value is replaced.
            client.ReadField(new FastBufferReader(writer, Allocator.Temp));
            return client;
        }

        [Fact]
        public void RegisteredTypes_RoundTripThroughANetworkVariable()
        {
            var avatar = new AvatarData
            {
                userName = "ada@example.com",
                colour = new Color(0.25f, 0.5f, 0.75f, 1f),
                isMale = false,
                devicePlatform = DevicePlatform.HTCFocus3,
                eyewear = AvatarEyewear.None,
                headwear = AvatarHeadwear.CapWithHair,
                body = AvatarBody.Head | AvatarBody.Torso
            };
            // AvatarData is compared through ToString, so only the fields that ToString renders
            // are checked; body combines two flags to test a multi-bit value.
            var receivedAvatar = Send(new NetworkVariable<AvatarData>(avatar), new NetworkVariable<AvatarData>()).Value;
            Assert.Equal(avatar.ToString(), receivedAvatar.ToString());

            Assert.Equal("Layout 7", Send(new NetworkVariable<NGOString>(new NGOString("Layout 7")), new NetworkVariable<NGOString>(new NGOString())).Value.ToString());
            Assert.Equal("session", Send(new NetworkVariable<FixedString64Bytes>(new FixedString64Bytes("session")), new NetworkVariable<FixedString64Bytes>()).Value.ToString());
            Assert.Equal(ExperienceType.Layout, Send(new NetworkVariable<ExperienceType>(ExperienceType.Layout), new NetworkVariable<ExperienceType>()).Value);
            Assert.Equal(LaserVisualState.PartialLaser, Send(new NetworkVariable<LaserVisualState>(LaserVisualState.PartialLaser), new NetworkVariable<LaserVisualState>()).Value);
            Assert.Equal(new Vector3(1f, -2f, 3.5f), Send(new NetworkVariable<Vector3>(new Vector3(1f, -2f, 3.5f)), new NetworkVariable<Vector3>()).Value);
        }

        [Fact]
        public void RegisteredEqualityCheckers_OnlyARealChangeIsRaisedAndSent()
        {
            // NGOString has a registered equality checker, so assigning text that compares equal
            // counts as no change.
            var name = new NetworkVariable<NGOString>(new NGOString("A"));
            int changes = 0;
            name.OnValueChanged += (previous, current) => changes++;

            // Same text as the initial value: the handler is not called and nothing is queued to
            // send.
            name.Value = new NGOString("A");
            Assert.Equal(0, changes);
            Assert.False(name.IsDirty());

            // The text differs only in case, yet it counts as a change, so the comparison is
            // case-sensitive.
            name.Value = new NGOString("a");
            Assert.Equal(1, changes);
            Assert.True(name.IsDirty());

            var avatar = new NetworkVariable<AvatarData>(new AvatarData { userName = "u", headwear = AvatarHeadwear.Cap });
            avatar.OnValueChanged += (previous, current) => changes++;
            // The shared counter stays at 1 because this AvatarData equals the old one field by
            // field; changing only headwear then raises it to 2.
            avatar.Value = new AvatarData { userName = "u", headwear = AvatarHeadwear.Cap };
            Assert.Equal(1, changes);
            avatar.Value = new AvatarData { userName = "u", headwear = AvatarHeadwear.Hair };
            Assert.Equal(2, changes);
        }
    }
}
