/*
 * Tests the web-service panel's connect path with two fake services: _downServer is the web
 * service the panel opens with and answers every root POST with 503, while Server plays the
 * address the user types. Connecting to a typed URL starts with a POST to the server's root, and
 * only a server that answers it as running goes on to the functionality requests. The tests cover
 * a successful connection (saved URL, address history and the server's cache), refusals with the
 * reason shown, the single retry after a start-up answer, a relative address refused before any
 * request, the history's order and its cap of fifty, and a cache that keeps its files once the
 * server starts naming it.
 */
using System;
using System.Linq;
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.ManageCache;
using XR.StartUp;
using Xunit;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    /// <summary>Connecting to a web service from the web-service panel, and the rules its validation follows.</summary>
    public class ConnectTests : StartUpTest
    {
        /// <summary>
        /// The starting web service. Because it refuses, the asserts can tell whether WebURL moved
        /// to the typed address or stayed here.
        /// </summary>
        readonly FakeWebService _downServer = new FakeWebService();

        public ConnectTests()
        {
            _downServer.On("POST", "", r => FakeWebService.Response.Text("", 503));
            RegisterCache();
        }

        public override void Dispose()
        {
            _downServer.Dispose();
            base.Dispose();
        }

        [Fact]
        public void Apply_with_a_custom_url_connects_remembers_the_url_and_switches_to_the_servers_cache()
        {
            string url = ServeDataFolder().Url;
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(url);

            Assert.True(RunUntil(() => panel.Result != null));
            Assert.True(panel.Result);
            Assert.False(panel.VM.gameObject.activeSelf);
            Assert.Equal(url, WebClientManager.Instance.WebURL);
            Assert.True(WebClientManager.Instance.IsEnabled);
            Assert.Equal(url, PlayerPrefs.GetString("CustomURL"));
            Assert.Contains(url, PlayerPrefs.GetString("CustomURLs").Split(','));
            var cache = XR.General.Managers.Get<FileCacheManager>();
            // The cache switches over after the connection, so the test waits for the server's own
            // id before checking that the cache folder ends with it.
            Assert.True(RunUntil(() => cache.CurrentServerCache?.ServerID == ServerId));
            Assert.EndsWith(ServerId.ToString(), cache.CachePath);
            Assert.True(Licensing.UserBasedLicensing);
        }

        [Theory]
        [InlineData(503, "Service Unavailable", "Call failed with ServiceUnavailable. Please try again later.")]
        [InlineData(200, "", "Call failed with OK. Please try again later.")]
        public void A_server_that_is_not_ready_is_refused_with_the_reason_shown(int status, string body, string shownError)
        {
            // Two refusals are covered: 503 with its reason text, and 200 with an empty body. The
            // shown error names the status in both.
            Server.On("POST", "", r => WithCacheId(FakeWebService.Response.Text(body, status)));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            // EndsWith allows for text shown before the reason.
            Assert.True(RunUntil(() => panel.Error.text?.EndsWith(shownError) == true));
            Assert.Null(panel.Result);
            Assert.True(panel.VM.gameObject.activeSelf);
            Assert.False(WebClientManager.Instance.IsEnabled);
            // A refused server leaves the client disabled with no server id and no saved URL, and
            // no functionality request follows.
            Assert.Equal(Guid.Empty, WebClientManager.Instance.ServerID);
            Assert.Equal("", PlayerPrefs.GetString("CustomURL"));
            Assert.Empty(Sent("GET", "ClientApp/Functionality"));
        }

        [Fact]
        public void A_server_still_starting_up_is_asked_once_more_after_ten_seconds()
        {
            Server.On("POST", "", r => FakeWebService.Response.Text("The Web Service is starting up"));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            // The first check finishes after the start-up answer, with exactly one POST sent.
            Assert.True(RunUntil(() => !Licensing.IsChecking));
            Assert.Single(Sent("POST", ""));
            // At sixty frames a second, 590 frames is just under ten seconds, so no second check
            // has begun yet. The next 20 frames pass the ten-second mark.
            FrameLoop.Run(9 * 60 + 50);
            Assert.False(Licensing.IsChecking);
            FrameLoop.Run(20);
            Assert.True(Licensing.IsChecking || Sent("POST", "").Length == 2); // asked again 10 s after the answer (answered already, or not yet)
            Assert.True(RunUntil(() => !Licensing.IsChecking));
            Assert.Equal(2, Sent("POST", "").Length);
            // Another 1800 frames, thirty seconds, bring no third POST. A server still starting up
            // is asked again only once, and the panel gets no result.
            FrameLoop.Run(30 * 60);
            Assert.Equal(2, Sent("POST", "").Length);
            Assert.Null(panel.Result);
            Assert.False(WebClientManager.Instance.IsEnabled);
        }

        [Fact]
        public void A_typed_address_that_is_not_an_absolute_url_is_refused_before_any_call()
        {
            var panel = WebServicePanel.Open(_downServer);

            // The address has no scheme, so it isn't an absolute URL and is refused at once.
            panel.ApplyCustom("server.example/tvp");

            Assert.Equal("Please enter a valid URL address.", panel.Error.text);
            Assert.Equal(_downServer.BaseUrl, WebClientManager.Instance.WebURL);
            FrameLoop.Run(10);
            // Even after ten more frames Server has received nothing, and WebURL is still the down
            // server's.
            Assert.Empty(Server.Requests);
        }
    
        /// <summary>
        /// The history is a comma-separated list in CustomURLs. A working address goes to the end,
        /// and an address already in the list is taken out of its old place first. An empty history
        /// becomes just that address.
        /// </summary>
        [Theory]
        [InlineData("https://old.example/", "https://old.example/,{url}")]
        [InlineData("{url},https://old.example/", "https://old.example/,{url}")] // a known address moves to the end
        [InlineData("", "{url}")]
        public void A_working_typed_address_joins_the_end_of_the_address_history(string history, string expected)
        {
            ServeRunningServer(Functionality("UserBasedLicensing", true));
            Server.On("GET", "License/UserFeatures", r => Xml("ArrayOfFeature", ""));
            // The empty case sets no key at all, so the history starts missing rather than empty.
            if (history != "") PlayerPrefs.SetString("CustomURLs", history.Replace("{url}", Server.BaseUrl));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            Assert.True(RunUntil(() => panel.Result != null));
            Assert.Equal(expected.Replace("{url}", Server.BaseUrl), PlayerPrefs.GetString("CustomURLs"));
        }

        [Fact]
        public void The_address_history_keeps_the_last_fifty()
        {
            ServeRunningServer(Functionality("UserBasedLicensing", true));
            Server.On("GET", "License/UserFeatures", r => Xml("ArrayOfFeature", ""));
            // Fifty old entries already fill the history. Adding one more drops the oldest, tvp1,
            // and keeps 2 to 50 followed by the new address.
            var old = Enumerable.Range(1, 50).Select(i => $"https://tvp{i}.example/").ToArray();
            PlayerPrefs.SetString("CustomURLs", string.Join(",", old));
            var panel = WebServicePanel.Open(_downServer);

            panel.ApplyCustom(Server.BaseUrl);

            Assert.True(RunUntil(() => panel.Result != null));
            var history = PlayerPrefs.GetString("CustomURLs").Split(',');
            Assert.Equal(50, history.Length);
            Assert.Equal(old.Skip(1).Append(Server.BaseUrl), history);
        }

        [Fact]
        public void A_server_that_starts_naming_its_cache_keeps_the_cache_it_had_by_host_name()
        {
            bool namesItsCache = false;
            Server.On("POST", "", r => namesItsCache ? WithCacheId(FakeWebService.Response.Text("Web Service running")) : FakeWebService.Response.Text("Web Service running"));
            Server.On("GET", "ClientApp/Functionality", r => Xml("ArrayOfFunctionality", Functionality("UserBasedLicensing", true)));
            Server.On("GET", "ClientApp/VR/Preferences", r => Xml("ArrayOfPreference", ""));
            Server.On("GET", "License/UserFeatures", r => Xml("ArrayOfFeature", ""));
            var cache = XR.General.Managers.Get<FileCacheManager>();
            var panel = WebServicePanel.Open(_downServer);
            panel.ApplyCustom(Server.BaseUrl);
            Assert.True(RunUntil(() => panel.Result != null && cache.CurrentServerCache != null));
            var firstId = cache.CurrentServerCache.ServerID;
            Assert.NotEqual(ServerId, firstId);
            Assert.True(cache.CurrentServerCache.ServerCacheHasAlias("127.0.0.1"));
            // A file written into the first cache folder shows whether that folder's contents
            // follow the cache to its new id.
            System.IO.File.WriteAllText(System.IO.Path.Combine(cache.CachePath, "earlier-download"), "kept");

            namesItsCache = true;
            // Result is cleared and the panel shown again with a callback, so the second Apply has
            // its own result to wait on.
            panel.Result = null;
            panel.VM.Show(ok => panel.Result = ok);
            panel.ApplyCustom(Server.BaseUrl);

            Assert.True(RunUntil(() => panel.Result != null && cache.CurrentServerCache.ServerID == ServerId));
            // There is still only one cache handler, ending in ServerId and holding the earlier
            // file: the host-name cache was carried over, not replaced by a second one.
            Assert.Single(cache.ServerCacheHandlers);
            Assert.EndsWith(ServerId.ToString(), cache.CachePath);
            Assert.Equal("kept", System.IO.File.ReadAllText(System.IO.Path.Combine(cache.CachePath, "earlier-download")));
            // The license version is stored under the new server id's key, and none is left under
            // the first id.
            Assert.Equal("FlexibleLicensing", PlayerPrefs.GetString(ServerId + ":TVPLicenseVersion"));
            Assert.False(PlayerPrefs.HasKey(firstId + ":TVPLicenseVersion"));
        }
    }
}
