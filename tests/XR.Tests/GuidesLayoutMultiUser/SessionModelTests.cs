using System.Linq;
using Unity.Netcode;
using Xunit;
using Xunit.Abstractions;
using XR.MultiUserClient;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>The presenter of a session passes the presenter role to another user.</summary>
    public class SessionModelTests : MultiUserSceneTest
    {
        public SessionModelTests(ITestOutputHelper output) : base(output) { }

        UserNetworkBehaviour _presenter;
        UserNetworkBehaviour _other;

        /// <summary>
        /// A session with two users, this process's own (the presenter, "ann", who created it) and another who
        /// joined ("bob").
        /// </summary>
        void JoinSessionWithTwoUsers()
        {
            var port = SessionWithRig();
            BuildMultiUserScene();
            // The session has started for this user: the presenter state arrived and the session manager is initialised.
            Assert.True(RunUntil(() => Client.IsPresenter && Session.IsPresenter && !GetField<bool>(Session, "_isInitialising"), 5));
            _presenter = Client.LocalUserBehaviour;
            _other = JoinAnotherUser(port, "bob");
        }

        /// <summary>
        /// The presenter clicks the other user's avatar: the presenter role passes to that user, this user
        /// becomes a client that follows, and the avatar shows the other user as the presenter.
        /// </summary>
        [Fact]
        public void PassPresenter_ClickingAnotherUsersAvatarMakesThemThePresenter()
        {
            JoinSessionWithTwoUsers();
            RemoteUserBehaviour avatar = null;
            Assert.True(RunUntil(() => (avatar = UnityEngine.Object.FindObjectsOfType<ClientNetworkBehaviour>().Single(u => !u.IsLocalPlayer).RemoteUser) != null, 5));
            Assert.Equal(_other.OwnerClientId, GetField<ulong>(avatar, "_networkID"));
            Assert.False(avatar.IsRemoteUserHost);

            avatar.PromoteUserToHost();

            Assert.True(RunUntil(() => _other.IsActiveHost, 5));
            Assert.False(_presenter.IsActiveHost);
            Assert.False(Client.IsPresenter);
            Assert.False(Session.IsPresenter);
            Assert.True(avatar.IsRemoteUserHost);
            Assert.False(((CadModelBehaviour)Client.ModelBehaviour).IsHosting);
        }
    }
}
