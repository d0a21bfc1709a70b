using UnityEngine;
using XR.External;
using XR.UserRoles;
using Xunit;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    /// <summary>The user's roles, read from the server when the connection changes (sign-in), decide layout rights.</summary>
    public class UserRolesTests : StartUpTest
    {
        public UserRolesTests()
        {
            RegisterCache();
            ServeRunningServer();
            Server.On("POST", "SignIn", r =>
            {
                var response = FakeWebService.Response.Text("Sign in successful");
                response.Headers["Set-Cookie"] = "TVPSession=abc123; path=/";
                return response;
            });
            WebClientManager.Create(Server.BaseUrl);
        }

        [Theory]
        [InlineData(200, "<Role><Id>1</Id><Name>Viewer</Name></Role>", false)]
        [InlineData(200, "<Role><Id>1</Id><Name>Viewer</Name></Role><Role><Id>2</Id><Name>CadFileUploader</Name></Role>", true)]
        [InlineData(200, "<Role><Id>3</Id><Name>SubAdmin</Name></Role>", true)]
        [InlineData(404, "", true)] // a server without the roles call: the user is taken as Admin
        [InlineData(500, "", false)]
        public void Signing_in_reads_the_roles_that_allow_creating_layouts(int status, string roles, bool canCreateLayouts)
        {
            Server.On("GET", "UserData/MyRoles", r => status == 200 ? Xml("ArrayOfRoles", roles) : FakeWebService.Response.Text("", status));
            Ui<UserRoleTVPHandler>();
            FrameLoop.Step();
            Assert.False(UserRoleManager.Instance.CanCreateLayouts); // not signed in: no roles
            var panel = SignInPanel.Open();

            var beforeSignIn = UserRoleManager.Instance;
            panel.Enter("ada@example.com", "s3cret pass");

            Assert.True(RunUntil(() => UserRoleManager.Instance != beforeSignIn));
            RunUntil(() => false, 0.3); // the sign-in notifies twice: let the second read land too
            Assert.NotEmpty(Sent("GET", "UserData/MyRoles"));
            Assert.Equal(canCreateLayouts, UserRoleManager.Instance.CanCreateLayouts);
            Assert.Equal(canCreateLayouts, UserRoleManager.Instance.CanDeleteExperiences);
        }
    }
}
