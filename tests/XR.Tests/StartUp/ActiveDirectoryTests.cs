/*
 * Tests Active Directory sign-in against the fake web service. ServeProvider answers three
 * requests: the provider list with one provider, that provider's discovery document, and the HEAD
 * probe of OidcSignIn. The first test presses the sign-in button and follows the flow to the error
 * panel, with no session and no POST to OidcSignIn. The theory checks that the option stays hidden
 * when the provider list or the OIDC sign-in endpoint is missing.
 */
using System.Linq;
using ActiveDirectory;
using UnityEngine;
using XR.External;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// Signing in through an Active Directory provider that the server names. No sign-in authority
    /// answers here, so the tests follow the discovery of the provider and the program's own error path.
    /// </summary>
    public class ActiveDirectoryTests : StartUpTest
    {
        const string ClientId = "0b7c1d52-6f0e-4b8e-9d55-6a1f3c2e8f10";

        void ServeProvider()
        {
            // The provider's discovery endpoint points back at the fake server, so discovery stays
            // on the local service.
            Server.On("GET", "ClientApp/OidcProviders", r => Xml("ArrayOfOidcProvider",
                $"<OidcProvider><Name>Contoso AD</Name><Description>Contoso staff</Description><DiscoveryEndpoint>{Server.BaseUrl}adfs/.well-known/openid-configuration</DiscoveryEndpoint>" +
                $"<ClientId>{ClientId}</ClientId><Scope>openid profile</Scope></OidcProvider>"));
            // The discovery JSON names only an authorization endpoint and an end-session endpoint
            // under the fake server. Neither of them is served.
            Server.On("GET", "adfs/.well-known/openid-configuration", r => FakeWebService.Response.Text(
                $"{{\"authorization_endpoint\":\"{Server.BaseUrl}adfs/oauth2/authorize\",\"end_session_endpoint\":\"{Server.BaseUrl}adfs/oauth2/logout\"}}"));
            // A 405 answer to the HEAD probe leaves the option offered, while the 404 in the
            // theory hides it.
            Server.On("HEAD", "OidcSignIn", r => FakeWebService.Response.Text("", 405));
        }

        [Fact]
        public void A_provider_whose_authority_cannot_sign_in_ends_in_the_sign_in_error_and_no_session()
        {
            Connect();
            ServeProvider();
            var panel = SignInPanel.Open();
            panel.VM.Show(true);
            Assert.True(RunUntil(() => panel.AdSignInElements.activeSelf && panel.Ad.gameObject.activeSelf));
            Assert.Equal(new[] { "Contoso AD" }, AADManager.Instance.ProviderNames);

            panel.Ad.OnActiveDirectorySignInButtonPressed();

            Assert.Equal("Check web browser for sign in requirements", Message(panel.Ad.MessagePanel));
            // SignedIn stays null until the flow ends, so the wait of up to 30 seconds ends on the
            // outcome, which must then be false.
            Assert.True(RunUntil(() => panel.SignedIn != null, 30));
            Assert.False(panel.SignedIn);
            Assert.Equal("Failed to sign in.\nActive Directory sign in failed. Please review the log for further details.", Message(panel.ErrorPanel));
            Assert.False(panel.Ad.MessagePanel.gameObject.activeSelf);
            Assert.False(AADManager.Instance.IsSignedIn);
            Assert.False(WebClientManager.Instance.IsSignedIn);
            // No sign-in POST was sent, so the failure happened before the program reached the
            // server's sign-in.
            Assert.Empty(Sent("POST", "OidcSignIn"));
        }

        [Theory]
        [InlineData(false, 404, "Active Directory has not been configured for the connected server\n(not found)")]
        [InlineData(true, 404, null)] // providers, but the server has no OIDC sign-in: the option stays hidden
        public void Without_providers_or_the_servers_OIDC_sign_in_the_option_is_not_offered(bool providers, int oidcSignInStatus, string shownError)
        {
            Connect();
            if (providers) ServeProvider();
            // This is registered after ServeProvider's 405. The theory's case with providers and
            // 404 expects the option hidden, so the status given here is the one the probe
            // receives.
            Server.On("HEAD", "OidcSignIn", r => FakeWebService.Response.Text("", oidcSignInStatus));
            var panel = SignInPanel.Open();

            panel.VM.Show(true);
            Assert.True(RunUntil(() => Server.Requests.Any(r => r.Path == "ClientApp/OidcProviders")));
            // The condition never holds, so this just runs half a second of frames to let late
            // answers be applied before the asserts.
            RunUntil(() => false, 0.5);

            Assert.False(panel.AdSignInElements.activeSelf);
            // The error text is checked only in the case that gives one. With providers present
            // the option is hidden without it.
            if (shownError != null)
            {
                Assert.False(panel.Ad.gameObject.activeSelf);
                Assert.Equal(shownError, panel.AdError.text);
            }
        }
    }
}
