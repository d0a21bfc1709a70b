/*
 * Signs in against a fake web service. The constructor starts the server and points
 * WebClientManager at it. Each test registers a reply for POST SignIn, opens the panel, calls
 * Enter and waits with RunUntil until the panel's SignedIn is set. The recorded request body is
 * parsed with HttpUtility.ParseQueryString, so the form encoding is checked as a round trip.
 * Results are read from WebClientManager, the panel's texts and buttons, and PlayerPrefs.
 */
using System.Linq;
using System.Web;
using UnityEngine;
using XR.External;
using XR.Utility;
using Xunit;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    /// <summary>Signing in with e-mail and password from the sign-in panel, and the rules around it.</summary>
    public class SignInTests : StartUpTest
    {
        const string User = "ada@example.com";

        public SignInTests()
        {
            RegisterCache();
            ServeRunningServer();
            WebClientManager.Create(Server.BaseUrl);
        }

        /// <summary>
        /// SignedIn builds the reply these tests treat as success: the text "Sign in successful"
        /// with a session cookie in a Set-Cookie header.
        /// </summary>
        static FakeWebService.Response SignedIn()
        {
            var response = FakeWebService.Response.Text("Sign in successful");
            response.Headers["Set-Cookie"] = "TVPSession=abc123; path=/";
            return response;
        }

        [Fact]
        public void Signing_in_with_remember_me_signs_the_client_in_and_keeps_the_credentials()
        {
            Server.On("POST", "SignIn", r => SignedIn());
            var panel = SignInPanel.Open();

            panel.Enter(User, "s3cret pass", rememberMe: true);

            Assert.True(RunUntil(() => panel.SignedIn != null));
            Assert.True(panel.SignedIn);
            Assert.True(WebClientManager.Instance.IsSignedIn);
            Assert.Equal(User, WebClientManager.Instance.SignedInUserName);
            Assert.Equal("Signed In", panel.Header.text);
            Assert.Equal(User, panel.ConnectedAs.text);
            Assert.False(panel.SignIn.interactable);
            Assert.True(panel.SignOut.interactable);
            // Single also proves that exactly one sign-in request was posted.
            var form = HttpUtility.ParseQueryString(Sent("POST", "SignIn").Single().Body);
            Assert.Equal(User, form["Email"]);
            Assert.Equal("s3cret pass", form["Password"]);
            Assert.Equal("VR-Windows", form["DeviceType"]);
            Assert.Equal(User, PlayerPrefs.GetString("UserName"));
            // After one remembered sign-in, the UserNames list holds just that one name.
            Assert.Equal(User, PlayerPrefs.GetString("UserNames"));
            // The stored password must differ from the typed one yet Decrypt back to it, so it is
            // kept encrypted, not as plain text.
            Assert.NotEqual("s3cret pass", PlayerPrefs.GetString("Password"));
            Assert.Equal("s3cret pass", PlayerPrefs.GetString("Password").Decrypt());
        }

        /// <summary>
        /// The data contain '+', '&amp;', '=' and '%', which have meaning in a URL-encoded form;
        /// each must come back unchanged after parsing.
        /// </summary>
        [Theory]
        [InlineData("ada+vr@example.com", "p+ss&word=1")]
        [InlineData("r&d.team@example.com", "100% sure")]
        public void Credentials_reach_the_server_as_typed(string email, string password)
        {
            Server.On("POST", "SignIn", r => SignedIn());
            var panel = SignInPanel.Open();

            panel.Enter(email, password);

            Assert.True(RunUntil(() => panel.SignedIn != null));
            var form = HttpUtility.ParseQueryString(Sent("POST", "SignIn").Single().Body);
            Assert.Equal(email, form["Email"]);
            Assert.Equal(password, form["Password"]);
        }

        /// <summary>
        /// A refusal may come as status 200 with a refusal text or as an error status such as 401.
        /// Either way the error panel shows "Failed to sign in." and then the server's body on a
        /// new line, and no password is stored.
        /// </summary>
        [Theory]
        [InlineData(200, "Invalid e-mail address or password", "Failed to sign in.\nFailed to sign in: Invalid e-mail address or password")]
        [InlineData(401, "Account locked", "Failed to sign in.\nFailed to sign in: Account locked")]
        public void A_refused_sign_in_shows_the_servers_answer_and_leaves_the_client_signed_out(int status, string body, string shown)
        {
            Server.On("POST", "SignIn", r => FakeWebService.Response.Text(body, status));
            var panel = SignInPanel.Open();

            panel.Enter(User, "wrong");

            Assert.True(RunUntil(() => panel.SignedIn != null));
            Assert.False(panel.SignedIn);
            Assert.Equal("Sign In", Title(panel.ErrorPanel));
            Assert.Equal(shown, Message(panel.ErrorPanel));
            Assert.True(panel.ErrorPanel.gameObject.activeSelf);
            Assert.False(WebClientManager.Instance.IsSignedIn);
            Assert.Equal("Sign In", panel.Header.text);
            Assert.False(PlayerPrefs.HasKey("Password"));
        }

        /// <summary>
        /// Interactability is rechecked on every text change: a three-letter name with a two-letter
        /// password stays disabled, four letters enable the button, and cutting the password to one
        /// letter disables it again.
        /// </summary>
        [Fact]
        public void Sign_in_needs_a_name_of_four_characters_and_a_password_of_two()
        {
            var panel = SignInPanel.Open();

            panel.Name.text = "abc";
            panel.Password.text = "pw";
            Assert.False(panel.SignIn.interactable);
            panel.Name.text = "abcd";
            Assert.True(panel.SignIn.interactable);
            panel.Password.text = "p";
            Assert.False(panel.SignIn.interactable);
        }

        /// <summary>
        /// With the client switched off by SetEnabled(false), sign-in fails in the client with
        /// "server not enabled", and no POST SignIn is recorded.
        /// </summary>
        [Fact]
        public void A_server_that_has_been_disabled_is_not_asked_to_sign_in()
        {
            Server.On("POST", "SignIn", r => SignedIn());
            WebClientManager.Instance.SetEnabled(false);
            var panel = SignInPanel.Open();

            panel.Enter(User, "s3cret pass");

            Assert.True(RunUntil(() => panel.SignedIn != null));
            Assert.False(panel.SignedIn);
            Assert.Equal("Failed to sign in.\nserver not enabled", Message(panel.ErrorPanel));
            Assert.Empty(Sent("POST", "SignIn"));
        }

        [Fact]
        public void Signing_out_forgets_the_session()
        {
            Server.On("POST", "SignIn", r => SignedIn());
            var panel = SignInPanel.Open();
            panel.Enter(User, "s3cret pass");
            // The test waits for true rather than for any result, so sign-out starts from a
            // signed-in state.
            Assert.True(RunUntil(() => panel.SignedIn == true));

            panel.VM.SignOut();

            // SignOut reports through the same callback, so SignedIn turning false marks its end.
            Assert.True(RunUntil(() => panel.SignedIn == false));
            Assert.False(WebClientManager.Instance.IsSignedIn);
            Assert.Equal("Sign In", panel.Header.text);
            Assert.True(panel.SignIn.interactable);
            Assert.False(panel.SignOut.interactable);
        }
    }
}
