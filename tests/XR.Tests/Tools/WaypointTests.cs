/*
 * Builds the waypoints manager, panel, edit panel, rows and indicators by hand, wiring with
 * SetField the private fields a scene would set, against a FakeWebService. The tests then drive
 * these objects through the panel's button handlers as a user would. BuildWaypoints must run first
 * in each test. It places the player at (2, 0, 3) with eye height 1.7 and facing 90°, and those
 * numbers reappear as the expected waypoint positions and rotation. Saves are checked by pulling
 * the zip out of the multipart upload the service records and reading it with LoadWaypointsFile.
 * Teleporting adds the XR rig and locomotion objects only for the test that selects waypoints.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.Waypoints;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Adding, editing, deleting and saving the waypoints of a model.</summary>
    public class WaypointTests : ToolPanelsTest
    {
        /// <summary>
        /// Each of these is set by BuildWaypoints so the tests can reach the objects it creates.
        /// </summary>
        WaypointsManager _manager;
        WaypointsPanel _panel;
        Transform _rows;
        TMP_Text _errorMessage;
        GameObject _blockingPanel;
        TMP_Text _blockingMessage;
        WaypointEditPanel _edit;
        InputFieldEditGroup _nameInput;

        /// <summary>
        /// Builds an InputFieldEditGroup with its display text, display group, edit button and edit
        /// group. The edit panel uses one for the name, the description and each of X, Y and Z.
        /// </summary>
        static InputFieldEditGroup EditGroup(Component parent, string name)
        {
            var group = Ui.Child(parent, name).AddComponent<InputFieldEditGroup>();
            SetField(group, "_displayText", Ui.Text(group, "Display"));
            SetField(group, "_textDisplayGroup", Ui.Child(group, "DisplayGroup"));
            SetField(group, "_editTextButton", Ui.Child(group, "EditButton").AddComponent<Button>());
            SetField(group, "_editTextGroup", Ui.Child(group, "EditGroup"));
            return group;
        }

        /// <summary>
        /// Builds an indicator whose label carries name and description texts, a canvas group, a
        /// sphere collider and an editing marker, plus separate feet and view type markers. It
        /// serves as both the edit panel's indicator and the manager's prefab.
        /// </summary>
        static WaypointIndicator Indicator(string name)
        {
            var indicator = Make<WaypointIndicator>(name);
            var label = Ui.Child(indicator, "Label").AddComponent<WaypointIndicatorLabel>();
            SetField(label, "_pointNameText", Ui.Text(label, "Name"));
            SetField(label, "_pointDescriptionText", Ui.Text(label, "Description"));
            SetField(label, "_labelCanvasGroup", label.gameObject.AddComponent<CanvasGroup>());
            SetField(label, "_sphereCollider", label.gameObject.AddComponent<SphereCollider>());
            SetField(label, "_editingIndicator", Ui.Child(label, "Editing"));
            SetField(indicator, "_label", label);
            SetField(indicator, "_waypointTypeIndicatorFeet", Ui.Child(indicator, "Feet"));
            SetField(indicator, "_waypointTypeIndicatorView", Ui.Child(indicator, "View"));
            return indicator;
        }

        /// <summary>The waypoints manager and its panel, as the layout scene holds them, for an opened model.</summary>
        void BuildWaypoints(FakeWebService service)
        {
            Menu();
            Panels();
            Gestures();
            UseWebService(service);
            // These numbers recur below: a feet waypoint lands at (2, 0, 3), a view waypoint at
            // (2, 1.7, 3), and both take the 90° rotation.
            Player(new Vector3(2, 0, 3), 1.7f, 90f);
            // Having no experiences is why the manager starts in the NoExperience availability
            // state.
            OpenedModel(new CADFile { Id = Guid.NewGuid(), Name = "Press", Experiences = new Experience[0] });

            _panel = MakeUi<WaypointsPanel>("WaypointsPanel");
            TitleBar(_panel);
            var selection = Ui.Child(_panel, "Selection");
            _rows = Ui.Child(selection, "Rows").transform;
            // The row prefab is made outside _rows, so only the rows the panel creates appear in
            // Rows().
            var row = Make<WaypointIdentifierRow>("WaypointRow");
            SetField(row, "_nameText", Ui.Text(row, "Name"));
            SetField(row, "_descriptionText", Ui.Text(row, "Description"));
            SetField(row, "_editButtonsContainer", Ui.Child(row, "EditButtons"));
            SetField(_panel, "_waypointSelectionPanel", selection);
            SetField(_panel, "_rowParent", _rows);
            SetField(_panel, "_verticalScrollbar", Ui.Child(_panel, "Scrollbar").AddComponent<Scrollbar>());
            SetField(_panel, "_waypointIdentifierRowPrefab", row);
            // These two children of _rows have no WaypointIdentifierRow, so Rows() skips them.
            SetField(_panel, "_noWaypointsIndicator", Ui.Child(_rows, "NoWaypoints"));
            SetField(_panel, "_addButtonsContainer", Ui.Child(_rows, "AddButtons"));
            SetField(_panel, "_waypointVisibilityButton", Ui.Child(_panel, "Visibility").AddComponent<Button>());
            SetField(_panel, "_waypointVisibilityButtonLabel", Ui.Text(_panel, "VisibilityLabel"));
            SetField(_panel, "_waypointVisibilityButtonImage", Ui.Image(_panel, "VisibilityIcon"));

            _edit = Ui.Child(_panel, "Edit").AddComponent<WaypointEditPanel>();
            SetField(_edit, "_editedWaypointIndicator", Indicator("EditedIndicator"));
            _nameInput = EditGroup(_edit, "Name");
            SetField(_edit, "_nameTextInput", _nameInput);
            SetField(_edit, "_descriptionTextInput", EditGroup(_edit, "Description"));
            SetField(_edit, "_posXInput", EditGroup(_edit, "X"));
            SetField(_edit, "_posYInput", EditGroup(_edit, "Y"));
            SetField(_edit, "_posZInput", EditGroup(_edit, "Z"));
            SetField(_edit, "_rotationText", Ui.Text(_edit, "Rotation"));
            SetField(_edit, "_rotationSlider", Ui.Child(_edit, "RotationSlider").AddComponent<Slider>());
            SetField(_edit, "_selectPositionToggleOnGraphic", Ui.Child(_edit, "SelectingPosition"));
            SetField(_edit, "_modeText", Ui.Text(_edit, "Mode"));
            SetField(_edit, "_modeIconImage", Ui.Image(_edit, "ModeIcon"));
            SetField(_panel, "_waypointEditPanel", _edit);

            SetField(_panel, "_saveButton", Ui.Button(_panel, "Save"));
            SetField(_panel, "_resetButton", Ui.Button(_panel, "Reset"));
            SetField(_panel, "_progressVM", Progress(_panel));
            SetField(_panel, "_errorVM", Error(_panel, out _errorMessage));
            // The canvas group sits on the selection panel, beside the blocking panel and not over
            // it.
            SetField(_panel, "_mainUICanvasGroup", selection.AddComponent<CanvasGroup>());
            // The test after saving reads this message to check "Waypoints Saved".
            _blockingPanel = Ui.Child(_panel, "Blocking");
            _blockingMessage = Ui.Child(_blockingPanel, "Message").AddComponent<TextMeshProUGUI>();
            SetField(_panel, "_blockingPanel", _blockingPanel);
            SetField(_panel, "_blockingPanelMessageText", _blockingMessage);
            SetField(_panel, "_hostTitleBarCollider", Ui.Child(_panel, "HostBar").AddComponent<BoxCollider>());
            SetField(_panel, "_passiveUserTitleBarCollider", Ui.Child(_panel, "GuestBar").AddComponent<BoxCollider>());

            _manager = Make<WaypointsManager>("WaypointsManager");
            SetField(_manager, "_waypointsPanel", _panel);
            // The manager takes the prefab as a GameObject, not as the WaypointIndicator
            // component.
            SetField(_manager, "_waypointIndicatorPrefab", Indicator("WaypointIndicator").gameObject);
            // a serialized class field: the scene holds an empty definition
            SetField(_manager, "_waypointsDefinition", new WaypointsDefinition());
            // Both components are activated, and two frames run, before the waypoints are handed
            // over and the panel is shown.
            _panel.gameObject.SetActive(true);
            _manager.gameObject.SetActive(true);
            FrameLoop.Run(2);
            // the layout manager hands the model's waypoints over once the layout is loaded
            _manager.ProcessWaypoints();
            // the user opens the waypoints panel
            _panel.ShowPanel();
        }

        /// <summary>
        /// Teleporting: the navigation of the player rig, its teleportation manager, the fade of the view and
        /// the XR Interaction Toolkit's teleportation provider moving the XR Origin.
        /// </summary>
        static void Teleporting(Transform origin)
        {
            // The main camera is the head for the XR Origin, the teleportation manager and the
            // navigation.
            var head = Camera.main;
            // The origin passed in, the camera's parent in the calling test, is the object that
            // gets moved.
            var xrOrigin = Make<Unity.XR.CoreUtils.XROrigin>("XROrigin");
            SetField(xrOrigin, "m_Camera", head);
            SetField(xrOrigin, "m_OriginBaseGameObject", origin.gameObject);
            xrOrigin.gameObject.SetActive(true);
            var fade = Make<CameraFadeManager>();
            SetField(fade, "_fadePlaneRenderer", fade.gameObject.AddComponent<MeshRenderer>());
            SetField(fade, "_fadePlaneMatOriginal", new Material(Shader.Find("Unlit/Transparent")));
            fade.gameObject.SetActive(true);
            var provider = new GameObject("Teleportation").AddComponent<UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation.TeleportationProvider>();

            // Navigation and teleportation refer to each other, so both are created before either
            // is wired, and both are activated last.
            var navigation = Make<Solrelia.OpenXR.NavigationBehaviour>();
            var teleportation = Make<Solrelia.OpenXR.TeleportationManager>();
            SetField(teleportation, "_hmdTransform", head.transform);
            SetField(teleportation, "_playerRootTransform", origin);
            SetField(teleportation, "_navigationBehaviour", navigation);
            SetField(teleportation, "_cameraFadeManager", fade);
            SetField(teleportation, "_teleportProvider", provider);
            SetField(teleportation, "_headEndPositionIndicator", new GameObject("HeadEnd").transform);
            SetField(navigation, "_xrOrigin", origin);
            SetField(navigation, "_hmdTransform", head.transform);
            SetField(navigation, "_gestureManager", Solrelia.OpenXR.GestureManager.Instance);
            SetField(navigation, "_teleportationManager", teleportation);
            SetField(navigation, "_mixedRealityManager", new GameObject("MixedReality").AddComponent<Solrelia.MixedReality.MixedRealityManager>());
            teleportation.gameObject.SetActive(true);
            navigation.gameObject.SetActive(true);
        }

        /// <summary>
        /// Only active direct children carrying a WaypointIdentifierRow count, so deleted or hidden
        /// rows and the helper children drop out.
        /// </summary>
        WaypointIdentifierRow[] Rows() =>
            _rows.Cast<Transform>().Select(t => t.GetComponent<WaypointIdentifierRow>()).Where(r => r != null && r.gameObject.activeSelf).ToArray();

        /// <summary>
        /// Reads the row's private name text, the one shown to the user.
        /// </summary>
        static string RowName(WaypointIdentifierRow row) => GetField<TextMeshProUGUI>(row, "_nameText").text;

        ButtonBehaviour SaveButton => GetField<ButtonBehaviour>(_panel, "_saveButton");

        /// <summary>The zip file of a multipart upload.</summary>
        static byte[] UploadedFile(FakeWebService.Request request)
        {
            var body = request.BodyBytes;
            var text = Encoding.Latin1.GetString(body);
            int header = text.IndexOf("filename=waypoints.exp", StringComparison.Ordinal);
            int start = text.IndexOf("\r\n\r\n", header, StringComparison.Ordinal) + 4;
            int end = text.IndexOf("\r\n--", start, StringComparison.Ordinal);
            return body.Skip(start).Take(end - start).ToArray();
        }

        [Fact]
        public void AddedEditedAndDeletedWaypointsAreSavedToTheModel()
        {
            // The POST to Experiences succeeds with an empty JSON object.
            using var service = new FakeWebService().On("POST", "Experiences", r => FakeWebService.Response.Text("{}"));
            BuildWaypoints(service);
            Assert.Equal(WaypointsAvailabilityState.NoExperience, _manager.WaypointsAvailability);
            Assert.Empty(Rows());

            // two waypoints where the user stands: at the feet, then at the eyes
            _panel.OnAddNewWaypointFeetButtonPressed();
            _panel.OnAddNewWaypointViewButtonPressed();
            var rows = Rows();
            // New waypoints are named in order of creation.
            Assert.Equal(new[] { "New Waypoint 1", "New Waypoint 2" }, rows.Select(RowName));
            var indicators = _manager.WaypointIndicators;
            // A feet waypoint is on the floor under the player, and a view waypoint is at eye
            // height.
            Assert.Equal(new Vector3(2, 0, 3), indicators[0].transform.localPosition);
            Assert.Equal(new Vector3(2, 1.7f, 3), indicators[1].transform.localPosition);
            // The third argument compares to three decimal places.
            Assert.Equal(90f, indicators[0].PointDefinition.ViewRotation, 3);
            Assert.True(_panel.HasUnsavedChanges);
            Assert.True(SaveButton.gameObject.activeSelf);
            Assert.True(SaveButton.interactable);

            // rename the first one in the edit panel
            rows[0].OnEditButtonPressed();
            Assert.True(_edit.gameObject.activeSelf);
            Assert.Equal("New Waypoint 1", _nameInput.Text);
            // Typing a new name has no effect until Apply is pressed.
            _nameInput.Text = "Press entry";
            _edit.OnApplyChangesButtonPressed();
            Assert.False(_edit.gameObject.activeSelf);
            Assert.Equal("Press entry", RowName(Rows()[0]));
            // The rename reaches the indicator's label in the scene as well as the row.
            Assert.Equal("Press entry", indicators[0].Label.GetComponentInChildren<TextMeshProUGUI>().text);

            // delete the second one
            Rows()[1].OnDeleteButtonPressed();
            Assert.Single(Rows());
            // The indicator list was captured before the delete; the removed waypoint's indicator
            // is deactivated.
            Assert.False(indicators[1].gameObject.activeSelf);

            _panel.OnWaypointsSaveButtonPressed();
            // Saving is asynchronous, so frames run until the panel no longer reports unsaved
            // changes.
            Assert.True(RunUntil(() => !_panel.HasUnsavedChanges));
            var upload = service.Requests.Single(r => r.Path == "Experiences");
            // The upload is a multipart form that carries a Type field and mentions Waypoints.
            Assert.Contains("name=Type", upload.Body);
            Assert.Contains("Waypoints", upload.Body);
            var zip = Path.Combine(DataPath, "waypoints.zip");
            File.WriteAllBytes(zip, UploadedFile(upload));
            var reader = new LoadWaypointsFile();
            Assert.True(reader.LoadFromZip(zip, out var error), error);
            // Only the renamed feet waypoint was saved; the deleted view waypoint is gone.
            var saved = Assert.Single(reader.WaypointsDefinition.Waypoints);
            Assert.Equal("Press entry", saved.Name);
            Assert.Equal(WaypointType.FeetPosition, saved.Type);
            // The saved position is text, so it is parsed back into a vector to compare.
            Assert.Equal(new Vector3(2, 0, 3), XR.Utility.StringExtensions.ToVector3(saved.Position));

            // "Waypoints Saved" shows over the panel for a moment
            Assert.True(RunUntil(() => _blockingPanel.activeSelf, 2));
            Assert.Equal("Waypoints Saved", _blockingMessage.text);
            // Once the save is done, the save button stays visible but cannot be pressed.
            Assert.False(SaveButton.interactable);
        }

        [Fact]
        public void SelectingAWaypointTeleportsTheUserToStandOnItFacingItsWay()
        {
            using var service = new FakeWebService();
            BuildWaypoints(service);
            // The camera's parent is the rig that teleporting moves.
            var origin = Camera.main.transform.parent;
            Teleporting(origin);
            // One frame lets the teleporting components start before the waypoints are added.
            FrameLoop.Step();
            _panel.OnAddNewWaypointFeetButtonPressed();
            _panel.OnAddNewWaypointViewButtonPressed();

            // the user walks away and turns round, then picks the feet waypoint
            origin.position = new Vector3(10, 0, -4);
            // The rig is turned to 180° so the check below shows that the waypoint's 90° is
            // applied, not kept from the rig.
            origin.rotation = Quaternion.Euler(0, 180, 0);
            Rows()[0].OnRowSelectButtonPressed();
            // A feet waypoint puts the rig itself on the point, to within a centimetre, and the
            // camera stays 1.7 above it.
            Assert.True(RunUntil(() => (origin.position - new Vector3(2, 0, 3)).magnitude < 0.01f, 3), "rig at " + origin.position);
            Assert.Equal(1.7f, Camera.main.transform.position.y, 2);
            Assert.Equal(90f, Camera.main.transform.eulerAngles.y, 1);

            // the view waypoint puts the eyes where they were
            origin.position = new Vector3(-5, 0, 0);
            FrameLoop.Run(60);
            Rows()[1].OnRowSelectButtonPressed();
            // A view waypoint is matched by the camera, not the rig, so the eyes end up at (2,
            // 1.7, 3).
            Assert.True(RunUntil(() => (Camera.main.transform.position - new Vector3(2, 1.7f, 3)).magnitude < 0.01f, 3), "eyes at " + Camera.main.transform.position);
        }

        [Fact]
        public void ARefusedSaveKeepsTheChangesAndTellsTheUser()
        {
            // The service answers the upload with 403.
            using var service = new FakeWebService().On("POST", "Experiences", r => FakeWebService.Response.Text("no", 403));
            BuildWaypoints(service);
            _panel.OnAddNewWaypointFeetButtonPressed();

            _panel.OnWaypointsSaveButtonPressed();
            Assert.True(RunUntil(() => _errorMessage.gameObject.activeInHierarchy));
            // The 403 is shown to the user as a missing capability.
            Assert.Equal("Error: you do not have the capability to create new layouts", _errorMessage.text);
            // The failed upload leaves the added waypoint counted as unsaved.
            Assert.True(_panel.HasUnsavedChanges);

            // reset goes back to the waypoints the model had
            _panel.OnWaypointsResetButtonPressed();
            // The model opened with no waypoints, so reset leaves no rows and nothing unsaved.
            Assert.Empty(Rows());
            Assert.False(_panel.HasUnsavedChanges);
        }
    }
}
