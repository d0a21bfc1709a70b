/*
 * Builds the main model selection menu for the start-up tests by creating each UI object it reads
 * and filling the view model's fields by name, then activating it. Open first hands a new progress
 * panel and error panel to ApplicationManager and creates the SelectableRefreshManager with one
 * frame step, so these are in place before the view model exists. It then wires buttons, toggles,
 * texts, a container of tiles, three sort buttons and five view mode entries. Tests read the
 * public fields afterwards, and each tile gets a cache indicator and a download progress panel.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.ModelSelect;
using XR.UI;

namespace XR.Tests.StartUp
{
    public abstract partial class StartUpTest
    {
        /// <summary>
        /// The model selection menu (the main one) with a page of model tiles that can download to the
        /// cache, and what it reads from the kept scene: the refresh manager and the menu's progress and
        /// error panels, handed to the application as the interaction menu does.
        /// </summary>
        internal sealed class ModelSelectionMenu
        {
            public SelectModelViewModel VM;
            /// <summary>
            /// In creation order under the container, index 0 first; Shown and PressCacheButton
            /// index into this array.
            /// </summary>
            public ModelButtonViewModel[] Tiles;
            /// <summary>
            /// Kept so tests can read interactable, for example PageDown turning off on the last
            /// page.
            /// </summary>
            public ButtonBehaviour PageUp, PageDown;
            public TextMeshProUGUI PageText, StatusText;
            public Toggle CachedOnly;
            public ProgressPanelViewModel Progress;
            /// <summary>
            /// The same panel ApplicationManager was given, so a test can watch the error the
            /// application shows.
            /// </summary>
            public ErrorPanelViewModel ErrorPanel;
            public CircularProgressDisplay PageProgress;

            /// <summary>
            /// The tile count sets the page: the paged tests open with 3 tiles and see a limit of 3
            /// in the request, so five models give "1 of 2".
            /// </summary>
            public static ModelSelectionMenu Open(int tiles = 3)
            {
                var m = new ModelSelectionMenu();
                ApplicationManager.Instance.SetProgressIndicator(m.Progress = ProgressPanel());
                ApplicationManager.Instance.SetErrorDisplay(m.ErrorPanel = ErrorPanel());
                // The refresh manager is created and a frame is stepped before the view model is
                // made, so it has run a frame by the time the view model starts.
                Ui<SelectableRefreshManager>();
                FrameLoop.Step();

                m.VM = Make<SelectModelViewModel>("ModelSelection");
                // Fixes the menu as the main one, listing CAD files.
                SetField(m.VM, "selectModelMenuType", EMenuType.Main);
                SetField(m.VM, "_dataViewMode", EDataViewMode.CADFiles);
                SetField(m.VM, "backButton", new GameObject("Back"));
                SetField(m.VM, "pageUp", m.PageUp = Button("PageUp"));
                SetField(m.VM, "pageDown", m.PageDown = Button("PageDown"));
                SetField(m.VM, "_refreshButton", Button("Refresh"));
                SetField(m.VM, "cachedOnlyToggle", m.CachedOnly = Ui<Toggle>("CachedOnly"));
                // Set off before the listener is added, so this assignment cannot call
                // CachedOnlyToggle.
                m.CachedOnly.isOn = false;
                // Toggling CachedOnly in a test reaches the view model only through this listener.
                m.CachedOnly.onValueChanged.AddListener(m.VM.CachedOnlyToggle);
                var projects = Ui<Toggle>("Projects");
                projects.isOn = false;
                SetField(m.VM, "projectsToggle", projects);
                SetField(m.VM, "statusText", m.StatusText = Ui<TextMeshProUGUI>("Status"));
                SetField(m.VM, "projectPanel", new GameObject("ProjectPanel"));
                SetField(m.VM, "projectText", Ui<TextMeshProUGUI>("Project"));
                SetField(m.VM, "_fullProjectText", Ui<TextMeshProUGUI>("FullProject"));
                SetField(m.VM, "pageText", m.PageText = Ui<TextMeshProUGUI>("Page"));
                var container = Ui<RectTransform>("Tiles");
                // Each tile is created already parented to the container before the container is
                // handed to the view model.
                m.Tiles = Enumerable.Range(0, tiles).Select(i => Tile(container, i)).ToArray();
                SetField(m.VM, "modelContainer", container);
                SetField(m.VM, "_pagedListingProgressIndicator", m.PageProgress = PagedProgress());
                // The three sort buttons use the same field names on the view model, and each
                // needs its button and direction images.
                foreach (var sort in new[] { "_sortNameButton", "_sortDateButton", "_sortSizeButton" })
                {
                    var button = Make<SortButton>(sort);
                    SetField(button, "_buttonImage", Ui<Image>());
                    SetField(button, "_directionImage", Ui<Image>());
                    SetField(m.VM, sort, button);
                }
                SetField(m.VM, "filterTextInputField", Ui<TMP_InputField>("Filter"));
                SetField(m.VM, "_displayModeTypeMenu", new GameObject("DisplayModeMenu"));
                SetField(m.VM, "_displayModeImage", Ui<Image>("DisplayModeImage"));
                SetField(m.VM, "_displayModeText", Ui<TextMeshProUGUI>("DisplayModeText"));
                SetField(m.VM, "_displayModeMenu", Ui<RectTransform>("DisplayModeMenu"));
                SetField(m.VM, "_displayModeBacking", Ui<RectTransform>("DisplayModeBacking"));
                SetField(m.VM, "_displayModeSelectables", Ui<RectTransform>("DisplayModeSelectables"));
                // The five view mode fields each get an entry built by reflection from the field's
                // own type.
                foreach (var view in new[] { "_modelTypeStruct", "_guidesTypeStruct", "_panoramicTypeStruct", "_experiencesTypeStruct", "_cintooTypeStruct" })
                    SetField(m.VM, view, ViewMode(m.VM, view));
                SetField(m.VM, "keyboardVM", Make<KeyboardViewModel>());
                // The object is activated only once every field is set.
                m.VM.gameObject.SetActive(true);
                return m;
            }

            static ModelButtonViewModel Tile(Transform container, int index)
            {
                // The tile view model sits on the same object as a Button, with its parts as named
                // children.
                var tile = Make<Button>("Tile" + index).gameObject.AddComponent<ModelButtonViewModel>();
                tile.transform.SetParent(container, false);
                // Turned on so the tile uses the cache indicator and download panel wired below.
                SetField(tile, "CanDownloadToCache", true);
                SetField(tile, "nameText", Child<TextMeshProUGUI>(tile, "Name"));
                SetField(tile, "sizeText", Child<TextMeshProUGUI>(tile, "Size"));
                SetField(tile, "modelImage", Child<Image>(tile, "Thumbnail"));
                SetField(tile, "commonIcon", Child<RectTransform>(tile, "Common").gameObject);
                SetField(tile, "thumbnailBackingImage", Child<Image>(tile, "Backing"));
                WireCacheIndicator(tile);
                tile.gameObject.SetActive(true);
                return tile;
            }

            /// <summary>A tile's download progress panel and cache status button, as the tile prefabs wire them.</summary>
            internal static void WireCacheIndicator(Component tile)
            {
                // The download progress panel is parented under the tile, keeping its local layout
                // (false keeps local values).
                var progress = ProgressPanel();
                progress.transform.SetParent(tile.transform, false);
                SetField(tile, "_downloadToCacheProgressPanel", progress);
                var cacheButton = Child<FileCacheStatusIndicatorButton>(tile, "CacheStatus");
                SetField(cacheButton, "_cachedStatusTextLabel", Child<TextMeshProUGUI>(cacheButton, "Label"));
                // The two prompts the indicator shows, download when the file is not cached and
                // delete when it is.
                SetField(cacheButton, "_downloadPromptString", "Download");
                SetField(cacheButton, "_deletePromptString", "Delete");
                SetField(tile, "_cachedIndicatorButton", cacheButton);
            }

            static CircularProgressDisplay PagedProgress()
            {
                // Indicator for a page being fetched, with its text, fill image and spinner as
                // named children.
                var display = Make<CircularProgressDisplay>("PageProgress");
                SetField(display, "_text", Child<TextMeshProUGUI>(display, "Text"));
                SetField(display, "_progressFill01Image", Child<Image>(display, "Fill"));
                SetField(display, "_indeterminateSpinner", Child<Image>(display, "Spinner"));
                display.gameObject.SetActive(true);
                return display;
            }

            static object ViewMode(Component vm, string field)
            {
                // Reads the declared type of the non-public instance field on
                // BaseSelectModelViewModelBase, so each entry matches its field without naming the
                // type.
                var type = typeof(BaseSelectModelViewModelBase).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).FieldType;
                // Kept as object: if the type is a value type, each FieldInfo.SetValue below
                // writes into this one boxed copy, and returning it keeps every write.
                object view = System.Activator.CreateInstance(type);
                var toggle = Ui<Toggle>(field + "Toggle");
                // Off, so no view mode starts out chosen.
                toggle.isOn = false;
                type.GetField("Toggle").SetValue(view, toggle);
                type.GetField("ToggleObject").SetValue(view, toggle.gameObject);
                type.GetField("Image").SetValue(view, Ui<Image>(field + "Image"));
                var text = Ui<TextMeshProUGUI>(field + "Text");
                // The text shows the field name, which tells the entries apart.
                text.text = field;
                type.GetField("Text").SetValue(view, text);
                return view;
            }

            /// <summary>The names the active tiles show.</summary>
            public string[] Shown => Tiles.Where(t => t.gameObject.activeSelf && t.CADFile != null).Select(t => t.CADFile.Name).ToArray();

            /// <summary>Presses a tile's cache indicator (download when not cached, delete when cached).</summary>
            public void PressCacheButton(int tile) => GetField<FileCacheStatusIndicatorButton>(Tiles[tile], "_cachedIndicatorButton").OnButtonPressed();
        }
    }
}
