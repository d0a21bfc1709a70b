using System;
using System.IO;
using XR.External;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// Working offline from a cached server. A cache qualifies only through a licence the licence
    /// server issued (a machine licence the program accepts, or licences taken offline), which a test
    /// cannot produce; so these tests follow the refusal the user sees.
    /// </summary>
    public class OfflineTests : StartUpTest
    {
        readonly FakeWebService _downServer = new FakeWebService();

        public OfflineTests()
        {
            _downServer.On("POST", "", r => FakeWebService.Response.Text("", 503));
        }

        public override void Dispose()
        {
            _downServer.Dispose();
            base.Dispose();
        }

        [Fact]
        public void Caches_without_a_licence_the_program_accepts_cannot_be_worked_offline()
        {
            var cache = RegisterCache();
            cache.ChangeServerCache(Guid.NewGuid(), "plant-a.example");
            cache.ChangeServerCache(Guid.NewGuid(), "plant-b.example");
            File.WriteAllBytes(Path.Combine(cache.CurrentServerCache.PersistentDataPath, "Northwind.dat"), new byte[48]); // expired or damaged

            var panel = WebServicePanel.Open(_downServer);

            Assert.Equal(2, cache.ServerCacheHandlers.Count);
            Assert.False(panel.Local.interactable);
            Assert.False(panel.Local.isOn);
            Assert.True(panel.Default.isOn);
            Assert.True(panel.VM.gameObject.activeSelf);
        }
    }
}
