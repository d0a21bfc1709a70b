/*
 * Tests the offline licensing panel's gates and the server's refusal of a licence checkout.
 * OpenPanel builds an OfflineLicensingViewModel with the panels, buttons and three feature toggles
 * it reads, hides the begin button, activates the view model and steps one frame. Each test first
 * connects with a functionality list and the Visualization feature, signs in where needed, and
 * only then opens the panel. The theory maps each mix of functionality and sign-in to the refusal
 * shown, and the facts check that a refused or empty request leaves nothing taken offline.
 */
using System.IO;
using System.Linq;
using System.Web;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.StartUp;
using XR.UI;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// Taking licences offline from the offline licensing panel. The feature licence files are issued
    /// encrypted by the licence server, which a test cannot do; the tests follow the panel's gates and the
    /// server's refusal.
    /// </summary>
    public class OfflineLicensingTests : StartUpTest
    {
        /// <summary>
        /// Appended to UserBased in the functionality list, it marks the server as able to retain
        /// user-based licences; only the theory row with both, and signed in, passes every gate.
        /// </summary>
        const string CanRetain = "<Functionality><Name>CanRetainUserBasedLicenses</Name><Desc>-</Desc><Available>true</Available><Version /></Functionality>";

        OfflineLicensingViewModel _vm;
        TMP_Text _errorMessage;
        /// <summary>
        /// The content and begin button are shown only when no refusal applies.
        /// </summary>
        GameObject _content, _beginButton;
        ErrorPanelViewModel _errorPanel;
        TSToggle _visualization;

        void OpenPanel()
        {
            _vm = Make<OfflineLicensingViewModel>();
            SetField(_vm, "_offlineLicensesButton", Button("OfflineLicenses"));
            SetField(_vm, "_offlineLicensingButton", Button("OfflineLicensing"));
            SetField(_vm, "_offlineLicensesPanel", new GameObject("OfflineLicensesPanel"));
            SetField(_vm, "_offlineLicensesText", Ui<TextMeshProUGUI>("OfflineLicensesText"));
            SetField(_vm, "_offlineLicensingPanel", new GameObject("OfflineLicensingPanel"));
            SetField(_vm, "_offlineLicensingContent", _content = new GameObject("Content"));
            SetField(_vm, "_offlineLicensingErrorMessage", _errorMessage = Ui<TextMeshProUGUI>("ErrorMessage"));
            SetField(_vm, "_visualization", _visualization = FeatureToggle("Visualization"));
            SetField(_vm, "_factoryLayout", FeatureToggle("FactoryLayout"));
            SetField(_vm, "_guidesOperator", FeatureToggle("GuidesOperator"));
            SetField(_vm, "_messagePanel", MessagePanel());
            SetField(_vm, "_progressPanel", ProgressPanel());
            SetField(_vm, "_errorPanel", _errorPanel = ErrorPanel());
            SetField(_vm, "_beginWorkOfflineButton", _beginButton = new GameObject("Begin"));
            SetField(_vm, "_cancelWorkOfflineButton", new GameObject("Cancel"));
            SetField(_vm, "_extendOfflineButton", new GameObject("Extend"));
            SetField(_vm, "_offlineLicensesOnGraphic", new GameObject("LicensesOn"));
            SetField(_vm, "_offlineLicensingOnGraphic", new GameObject("LicensingOn"));
            SetField(_vm, "_blockingPanel", new GameObject("Blocking"));
            SetField(_vm, "_detailsErrorPanel", ErrorPanel());
            // Hidden at the start, so finding it active later shows the panel turned it on.
            _beginButton.SetActive(false);
            _vm.gameObject.SetActive(true);
            FrameLoop.Step();
        }

        /// <summary>
        /// A plain Toggle, off, with a TSToggle added on the same object and pointed at it.
        /// </summary>
        static TSToggle FeatureToggle(string name)
        {
            var toggle = Ui<Toggle>(name);
            toggle.isOn = false;
            var ts = toggle.gameObject.AddComponent<TSToggle>();
            SetField(ts, "_toggle", toggle);
            return ts;
        }

        /// <summary>
        /// The first row has no user-based licensing and no sign-in and gets the user-based
        /// message, so that gate is checked before sign-in; the third is signed in but lacks
        /// CanRetain.
        /// </summary>
        [Theory]
        [InlineData("", false, "In order to request offline licenses, first connect to a web service that is using User Based Licensing")]
        [InlineData(UserBased, false, "Sign in to begin the process of requesting offline licenses")]
        [InlineData(UserBased, true, "In order to request offline licenses, first connect to a web service that has offline licensing capability")]
        [InlineData(UserBased + CanRetain, true, null)]
        public void Licences_can_be_taken_offline_only_from_a_user_licensing_server_that_allows_it_once_signed_in(string functionality, bool signedIn, string refusal)
        {
            Connect(functionality, Feature("XR_Visualization"));
            if (signedIn) SignInAs("ada@example.com");
            OpenPanel();

            _vm.ViewRetainLicensesUI();
            FrameLoop.Run(5);

            // With no refusal the content and begin button show and the error message hides; with
            // a refusal it is the reverse, and its text must match exactly.
            Assert.Equal(refusal == null, _content.activeSelf);
            Assert.Equal(refusal == null, _beginButton.activeSelf);
            Assert.Equal(refusal != null, _errorMessage.gameObject.activeSelf);
            if (refusal != null) Assert.Equal(refusal, _errorMessage.text);
        }

        [Fact]
        public void A_licence_the_server_refuses_is_not_taken_offline()
        {
            Connect(UserBased + CanRetain, Feature("XR_Visualization"));
            SignInAs("ada@example.com");
            // The checkout answers with status 202 and a plain message, which the test expects the
            // panel to show as a refusal.
            Server.On("POST", "License/CheckoutUserLicenseFeatureFile", r => FakeWebService.Response.Text("All Visualization licences are in use.", 202));
            OpenPanel();
            _vm.ViewRetainLicensesUI();
            FrameLoop.Run(5);
            // The Visualization toggle can be chosen because the connection carries that feature.
            Assert.True(_visualization.interactable);

            _visualization.isOn = true;
            _vm.TakeLicensesOffline();

            Assert.True(RunUntil(() => _errorPanel.gameObject.activeSelf));
            Assert.Equal("Experience License Check", Title(_errorPanel));
            Assert.Equal("All Visualization licences are in use.", Message(_errorPanel));
            // The checkout is sent as a form whose MachineId must equal Licensing.ID and whose
            // Feature names the chosen licence.
            var form = HttpUtility.ParseQueryString(Sent("POST", "License/CheckoutUserLicenseFeatureFile").Single().Body);
            Assert.Equal(Licensing.ID, form["MachineId"]);
            Assert.Equal("XR_Visualization", form["Feature"]);
            // After a refused checkout, no request asks the server to retain it.
            Assert.Empty(Sent("POST", "License/RetainCheckout"));
            Assert.False(Licensing.LicensesTakenOffline);
            Assert.False(Licensing.CheckOfflineLicensesPresent());
            Assert.True(_beginButton.activeSelf);
            // The current server cache's folder must hold no file ending in _Offline.dat.
            var cacheFolder = Managers.Get<FileCacheManager>().CurrentServerCache.PersistentDataPath;
            Assert.Empty(Directory.GetFiles(cacheFolder, "*_Offline.dat"));
        }

        [Fact]
        public void With_no_licence_chosen_nothing_is_asked_of_the_server()
        {
            Connect(UserBased + CanRetain, Feature("XR_Visualization"));
            SignInAs("ada@example.com");
            OpenPanel();

            // No feature toggle is on, so the panel refuses before any request.
            _vm.TakeLicensesOffline();

            Assert.Equal("No licenses selected to take offline", Message(_errorPanel));
            Assert.Empty(Sent("POST", "License/CheckoutUserLicenseFeatureFile"));
        }
    }
}
