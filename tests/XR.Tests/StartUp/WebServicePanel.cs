using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.ManageCache;
using XR.StartUp;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    public abstract partial class StartUpTest
    {
        /// <summary>The panel as the StartUp scene holds it; the start had pointed the client at a server that is down.</summary>
        internal sealed class WebServicePanel
        {
            public WebServiceViewModel VM;
            public TextMeshProUGUI Error;
            public Toggle Local, Default, Custom, ConfigFile;
            public TMP_InputField Url;
            public bool? Result;

            public static WebServicePanel Open(FakeWebService downServer)
            {
                var p = Build();
                p.VM.gameObject.SetActive(true);
                FrameLoop.Step();

                WebClientManager.Create(downServer.BaseUrl);
                p.VM.Show(ok => p.Result = ok);
                return p;
            }

            /// <summary>The panel as the scene holds it, not yet shown.</summary>
            public static WebServicePanel Build()
            {
                var p = new WebServicePanel();
                p.VM = Make<WebServiceViewModel>();
                SetField(p.VM, "errorText", p.Error = Ui<TextMeshProUGUI>("Error"));
                SetField(p.VM, "localToggle", p.Local = Ui<Toggle>("Local"));
                SetField(p.VM, "defaultToggle", p.Default = Ui<Toggle>("Default"));
                SetField(p.VM, "customToggle", p.Custom = Ui<Toggle>("Custom"));
                SetField(p.VM, "configFileToggle", p.ConfigFile = Ui<Toggle>("ConfigFile"));
                SetField(p.VM, "openConfigURLSelectionPanelButton", Make<ConfigURLListingRow>());
                SetField(p.VM, "configFileURLSelectionPanel", Make<ConfigURLSelectionPanel>());
                SetField(p.VM, "customUrl", p.Url = Ui<TMP_InputField>("Url"));
                SetField(p.VM, "exitButton", new GameObject("Exit"));
                SetField(p.VM, "backButton", new GameObject("Back"));
                SetField(p.VM, "progressBar", ProgressPanel());
                SetField(p.VM, "workOfflineButton", Ui<Button>("WorkOffline"));
                SetField(p.VM, "_offlineModeUI", new GameObject("OfflineMode"));
                SetField(p.VM, "_offlineLicensingViewModel", Make<OfflineLicensingViewModel>());
                SetField(p.VM, "_ignoreProxyIndicator", new GameObject("IgnoreProxy"));
                SetField(p.VM, "_cacheSelectionPanel", Make<CacheSelectionPanel>());
                p.Custom.onValueChanged.AddListener(p.VM.OnCustomWebToggle);
                return p;
            }

            public void ApplyCustom(string url)
            {
                Custom.isOn = true;
                Url.text = url;
                VM.Apply();
            }
        }
    }
}
