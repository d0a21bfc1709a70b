using System.IO;
using System.Linq;
using System.Net;
using XR.External;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// The machine licence that the web service issues when user-based licensing is off. Its file is
    /// encrypted for the program by the licence server; a test cannot issue one, so the tests follow what the
    /// program does with a file it cannot accept and with the server's refusals.
    /// </summary>
    public class MachineLicenceTests : StartUpTest
    {
        readonly FakeWebService _downServer = new FakeWebService();

        public MachineLicenceTests()
        {
            _downServer.On("POST", "", r => FakeWebService.Response.Text("", 503));
            // An earlier session with this server left its cache (on a first run no server cache is
            // current yet when the licence arrives, and the program has nowhere to store it).
            RegisterCache().ChangeServerCache(ServerId, "127.0.0.1");
            ServeRunningServer();
        }

        public override void Dispose()
        {
            _downServer.Dispose();
            base.Dispose();
        }

        [Fact]
        public void A_licence_file_the_program_cannot_read_is_kept_reported_back_and_the_servers_reason_shown()
        {
            Server.On("POST", "License/GetMachineLicenseFile", r => FakeWebService.Response.Bytes(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }));
            Server.On("POST", "License/GetMachineLicenseFailure", r => FakeWebService.Response.Text("This machine has no licence on this server."));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            Assert.True(RunUntil(() => panel.Result != null));
            Assert.Equal("This machine has no licence on this server.", panel.Error.text);
            Assert.True(panel.VM.gameObject.activeSelf);
            Assert.False(Licensing.IsValid);
            Assert.False(WebClientManager.Instance.IsEnabled);
            var request = Sent("POST", "License/GetMachineLicenseFile").Single();
            var form = System.Web.HttpUtility.ParseQueryString(request.Body);
            Assert.Equal(Licensing.ID, form["MachineId"]);
            Assert.Equal("pro", form["LicenceType"]);
            Assert.Equal("VR", form["MachineType"]);
            var failure = System.Web.HttpUtility.ParseQueryString(Sent("POST", "License/GetMachineLicenseFailure").Single().Body);
            Assert.Equal("4", failure["ErrorReason"]); // BadFile
            Assert.True(File.Exists(Path.Combine(XR.General.Managers.Get<FileCacheManager>().CurrentServerCache.PersistentDataPath, "Northwind.dat")));
        }
    
        [Theory]
        [InlineData(202, "All licences for this server are in use.", "All licences for this server are in use.", false, false)]
        [InlineData(204, "", "There was an issue communicating with the SpinFire XR Web Service\nPlease check all network settings and try again.", false, true)]
        [InlineData(500, "Database offline", "Call failed with InternalServerError:\nDatabase offline\nPlease try again later.", true, false)]
        public void A_refused_licence_request_shows_the_reason_and_drops_the_stored_licence_only_when_the_server_says_so(
            int status, string body, string shownError, bool licenceFileKept, bool clientStaysEnabled)
        {
            var licenceFile = Path.Combine(XR.General.Managers.Get<FileCacheManager>().CurrentServerCache.PersistentDataPath, "Northwind.dat");
            File.WriteAllBytes(licenceFile, new byte[] { 42 });
            Server.On("POST", "License/GetMachineLicenseFile", r => FakeWebService.Response.Text(body, status));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            Assert.True(RunUntil(() => panel.Result != null));
            Assert.Equal(shownError, panel.Error.text);
            Assert.False(Licensing.IsValid);
            Assert.Equal(licenceFileKept, File.Exists(licenceFile));
            Assert.Equal(clientStaysEnabled, WebClientManager.Instance.IsEnabled);
        }
    }
}
