/*
 * Builds the settings panel for the start-up tests: it first creates the PanoramaKioskManager and
 * a SmoothPointerManager with four smoothing settings, then makes the SettingsViewModel and fills
 * its fields by name. The fields get toggles, cache texts, a manage-cache panel, a credits panel
 * and four pointer smoothing toggles in one group. A frame is stepped before Show. The
 * manage-cache and credits builders each make a row or element object with named child texts and
 * hand it to their panel as its prefab, together with the parent that panel fills.
 */
using System.Collections.Generic;
using Solrelia.GraphicsSettings;
using Solrelia.MixedReality;
using Solrelia.OpenXR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Credits;
using XR.General;
using XR.Keyboard;
using XR.ManageCache;
using XR.ModelSelect;
using XR.ProductionLayout;

namespace XR.Tests.StartUp
{
    public abstract partial class StartUpTest
    {
        /// <summary>
        /// The settings panel with its manage-cache and credits panels, and what it reads from the kept
        /// scene: the kiosk manager (read with the boot files) and the pointer smoothing manager.
        /// </summary>
        internal sealed class SettingsPanel
        {
            public SettingsViewModel VM;
            public Toggle DoubleSided, Transition, ConfigFileOverride, ControllerTooltips;
            public Toggle[] PointerSmoothing;
            public TextMeshProUGUI CacheFiles, CacheSize;
            public ManageCachePanel ManageCache;
            public RectTransform CacheRows;
            public GameObject CacheMessagePanel;
            public TextMeshProUGUI CacheMessage;
            public LibraryCreditsPanel Credits;
            public RectTransform CreditElements;

            public static SettingsPanel Open(params LibraryCredit[] credits)
            {
                Ui<PanoramaKioskManager>();
                var smoothing = Make<SmoothPointerManager>();
                // Four settings, off and then position smoothing 0.002, 0.005 and 0.01; index 2
                // (0.005) matches the toggle turned on below.
                SetField(smoothing, "_pointerSmoothingSettingList", new List<PointerSmoothingSettings>
                {
                    new PointerSmoothingSettings { UseSmoothing = false },
                    new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.002f },
                    new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.005f },
                    new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.01f },
                });
                // An empty array, so no pointer handler is set up.
                SetField(smoothing, "_smoothPointerHandlers", new SmoothPointerHandler[0]);
                smoothing.gameObject.SetActive(true);

                var p = new SettingsPanel();
                p.VM = Make<SettingsViewModel>();
                SetField(p.VM, "_manageCacheButton", Ui<Button>("ManageCache"));
                SetField(p.VM, "_cacheFilesText", p.CacheFiles = Ui<TextMeshProUGUI>("CacheFiles"));
                SetField(p.VM, "_cacheSizeText", p.CacheSize = Ui<TextMeshProUGUI>("CacheSize"));
                SetField(p.VM, "_doubleSidedRenderingToggle", p.DoubleSided = Ui<Toggle>("DoubleSided"));
                SetField(p.VM, "_transitionModeToggle", p.Transition = Ui<Toggle>("Transition"));
                p.ConfigFileOverride = Ui<Toggle>("ConfigFileOverride");
                // Hidden before the view model gets it; its listener is added only after every
                // other field is set.
                p.ConfigFileOverride.gameObject.SetActive(false);
                SetField(p.VM, "_configFileOverrideToggle", p.ConfigFileOverride);
                SetField(p.VM, "_contentPanelCanvasGroup", Ui<CanvasGroup>("Content"));
                SetField(p.VM, "_manageCachePanel", p.ManageCache = BuildManageCachePanel(p));
                SetField(p.VM, "_creditsPanel", p.Credits = BuildCreditsPanel(p, credits));
                SetField(p.VM, "_mixedRealityPanel", Make<MixedRealitySettingsViewModel>());
                SetField(p.VM, "_controllerTooltipsToggle", p.ControllerTooltips = Ui<Toggle>("ControllerTooltips"));
                var group = Ui<ToggleGroup>("PointerSmoothingGroup");
                p.PointerSmoothing = new Toggle[4];
                // Each toggle's value is set before its group and listener, so setup calls no
                // OnPointerSmoothingSettingChanged.
                for (int i = 0; i < 4; i++)
                {
                    p.PointerSmoothing[i] = Ui<Toggle>("PointerSmoothing" + i);
                    p.PointerSmoothing[i].isOn = i == 2; // as the panel was saved: medium
                    p.PointerSmoothing[i].group = group;
                    p.PointerSmoothing[i].onValueChanged.AddListener(p.VM.OnPointerSmoothingSettingChanged);
                }
                // Passed in index order, the order the smoothing settings are listed.
                SetField(p.VM, "_pointerSmoothingToggles", p.PointerSmoothing);
                SetField(p.VM, "_graphicsSettingsPanel", Make<GraphicsSettingsPanel>());
                p.ConfigFileOverride.onValueChanged.AddListener(p.VM.OnConfigFileOverrideToggleChanged);
                // One frame for the created objects before the panel is shown.
                FrameLoop.Step();

                p.VM.Show();
                return p;
            }

            static ManageCachePanel BuildManageCachePanel(SettingsPanel p)
            {
                var panel = Make<ManageCachePanel>();
                // Given a RectTransform, as a UI panel has.
                panel.gameObject.AddComponent<RectTransform>();
                SetField(panel, "_rowParent", p.CacheRows = Ui<RectTransform>("Rows"));
                // A 2 by 2 sprite stands for the icon of a model without a thumbnail.
                SetField(panel, "_modelNoThumbnailIcon", Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero));
                SetField(panel, "_inCacheMessagePanel", p.CacheMessagePanel = new GameObject("InCacheMessage"));
                SetField(panel, "_inCacheMessageText", p.CacheMessage = Ui<TextMeshProUGUI>("InCacheMessageText"));
                // The row the panel copies for each cached file, with its named child texts, image
                // and row UI.
                var row = Make<ModelCachedFileRow>("ModelRowPrefab");
                row.gameObject.AddComponent<RectTransform>();
                SetField(row, "_thumbnailImage", Child<Image>(row, "Thumbnail"));
                SetField(row, "_fileNameText", Child<TextMeshProUGUI>(row, "FileName"));
                SetField(row, "_fileSizeText", Child<TextMeshProUGUI>(row, "FileSize"));
                SetField(row, "_dateDownloadedText", Child<TextMeshProUGUI>(row, "Date"));
                SetField(row, "_uiActiveParent", Child<RectTransform>(row, "RowUI").gameObject);
                SetField(row, "_canvasGroup", row.gameObject.AddComponent<CanvasGroup>());
                SetField(panel, "_modelCachedFileRowPrefab", row);
                // The same three sort buttons as the model menu, here on the cache panel.
                foreach (var sort in new[] { "_sortNameButton", "_sortDateButton", "_sortSizeButton" })
                {
                    var button = Make<XR.UI.SortButton>(sort);
                    SetField(button, "_buttonImage", Ui<Image>());
                    SetField(button, "_directionImage", Ui<Image>());
                    SetField(panel, sort, button);
                }
                // The panel's filter field is the InputFieldSelectBehaviour added to the input
                // field's object, not the TMP_InputField itself.
                var filter = Ui<TMP_InputField>("Filter").gameObject.AddComponent<InputFieldSelectBehaviour>();
                SetField(panel, "_filterTextInputField", filter);
                SetField(panel, "_currentCacheText", Ui<TextMeshProUGUI>("CurrentCache"));
                SetField(panel, "_cacheSelectionButtonBehaviour", Button("CacheSelection"));
                SetField(panel, "_cacheSelectionPanel", Make<CacheSelectionPanel>());
                SetField(panel, "_questionViewModel", Make<QuestionDialogViewModel>());
                SetField(panel, "_errorPanelViewModel", ErrorPanel());
                SetField(panel, "_cacheSelectionTooltip", Ui<UITooltipBehaviour>());
                SetField(panel, "_scrollRect", Ui<ScrollRect>());
                return panel;
            }

            /// <summary>
            /// Each credit element text is a child named after its own field.
            /// </summary>
            static LibraryCreditsPanel BuildCreditsPanel(SettingsPanel p, LibraryCredit[] credits)
            {
                var panel = Make<LibraryCreditsPanel>();
                panel.gameObject.AddComponent<RectTransform>();
                var element = Make<LibraryCreditDisplayElement>("CreditPrefab");
                element.gameObject.AddComponent<RectTransform>();
                foreach (var text in new[] { "_libraryNameText", "_copyrightText", "_licenseNameText", "_licenseText" })
                    SetField(element, text, Child<TextMeshProUGUI>(element, text));
                SetField(element, "_openLinkButton", Child<RectTransform>(element, "OpenLink").gameObject);
                SetField(element, "_canvasGroup", element.gameObject.AddComponent<CanvasGroup>());
                SetField(panel, "_displayElementPrefab", element);
                SetField(panel, "_displayElementsParent", p.CreditElements = Ui<RectTransform>("CreditElements"));
                // The panel gets its own list copied from the credits passed to Open.
                SetField(panel, "_creditObjects", new List<LibraryCredit>(credits));
                return panel;
            }
        }
    }
}
