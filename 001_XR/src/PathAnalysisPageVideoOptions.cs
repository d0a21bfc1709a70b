using Solrelia.OpenXR;
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;

/// <summary>
/// An extension of the UI for the PathAnalysis overview, which deals with the video recording/linking options.
/// </summary>
public class PathAnalysisPageVideoOptions : MonoBehaviour
{
    [SerializeField] private Toggle _headViewToggle = null;
    [SerializeField] private Toggle _alternativeViewToggle = null;
    [SerializeField] private ButtonBehaviour _selectCameraViewButton = null;
    [SerializeField] private Button _recordVideoButton = null;
    [SerializeField] private AlternativeVideoViewIndicator _alternativeViewCameraPrefab = null;

    private PathAnalysisManager _manager;
    private AlternativeVideoViewIndicator _currentAlternativeViewIndicator;
    /// <summary>
    /// Guards Initialise so repeated calls do not run the setup twice.
    /// </summary>
    private bool _hasInitialised;

    public AlternativeVideoViewIndicator CurrentAlternativeViewIndicator => _currentAlternativeViewIndicator;

    /// <summary>
    /// Whether the alternative view toggle is currently on.
    /// </summary>
    public bool AlternativeViewToggleValue => _alternativeViewToggle.isOn;

    /// <summary>
    /// Multiple callers will call initialise, so this method should ensure only one initialisation can ever occur.
    /// </summary>
    public void Initialise()
    {
        if (_hasInitialised)
        {
            return;
        }

        // Every handler below uses _manager, so Initialise must run before any toggle or button
        // event.
        _manager = PathAnalysisManager.Instance;

        _hasInitialised = true;
    }

    /// <summary>
    /// Show the options box in the overview UI. - When the main panel is opened the state of this window needs to be viewable.
    /// </summary>
    public void Show()
    {
        // Activate the box
        gameObject.SetActive(true);

        // A live indicator is reused, since it holds the camera render target; a new one is
        // created only once it has been destroyed.
        if (_alternativeViewToggle.isOn)
        {
            // Reactivate the camera view indicator if it still exists (we close it often, but it keeps the camera render target alive so it is reasonable to keep referencing it).
            if (_currentAlternativeViewIndicator != null)
            {
                _currentAlternativeViewIndicator.gameObject.SetActive(true);
            }
            else // Or recreate it.
            {
                OnSelectCameraViewButtonPressed();
            }
        }

        // The record button is hidden while the panel is in the StartRecording state.
        _recordVideoButton.gameObject.SetActive(PathAnalysisManager.Instance.Panel.CurrentInterfaceState != InterfaceState.StartRecording);

        // Only allow selection of target position if an alternative view option is toggled.
        if (_headViewToggle.isOn)
        {
            _selectCameraViewButton.interactable = false;
        }
    }

    /// <summary>
    /// Only the "on" event matters; the "off" event of the other toggle in the pair is ignored so
    /// the recording type is set once.
    /// </summary>
    public void OnHeadViewToggleValueChange(bool isOn)
    {
        if (isOn)
        {
            _selectCameraViewButton.interactable = false;

            _manager.NextRecordingVideoType = PathAnalysisManager.PathVideoType.HeadView;

            if (_currentAlternativeViewIndicator != null)
            {
                _currentAlternativeViewIndicator.gameObject.SetActive(false);
            }
        }
    }

    public void OnAlternativeViewToggleValueChanged(bool isOn)
    {
        if (isOn)
        {
            _selectCameraViewButton.interactable = true;

            _manager.NextRecordingVideoType = PathAnalysisManager.PathVideoType.ExternalView;

            if (_currentAlternativeViewIndicator != null)
            {
                _currentAlternativeViewIndicator.gameObject.SetActive(true);
            }
            else
            {
                OnSelectCameraViewButtonPressed();
            }
        }
    }

    /// <summary>
    /// Open the options box to select a position and rotation for the
    /// alternative viewing camera.
    /// </summary>
    public void OnSelectCameraViewButtonPressed()
    {
        if (_currentAlternativeViewIndicator == null)
        {
            // Parented to the manager so the indicator and its camera outlive this options box
            // being hidden.
            _currentAlternativeViewIndicator = Instantiate(_alternativeViewCameraPrefab, PathAnalysisManager.Instance.transform);
        }
        else
        {
            _currentAlternativeViewIndicator.gameObject.SetActive(true);
        }

        // Position and orient indicator to where the player is facing, at their head position.
        _currentAlternativeViewIndicator.transform.position = IRPlayerManager.Instance.GetPosition(PlayerPositioningType.HeadPosition);
        // Only the camera container is rotated, so the indicator root keeps its own orientation.
        _currentAlternativeViewIndicator.CameraContainer.transform.rotation = GazeManager.Instance.PlayerCamera.transform.rotation;

        // Tell the manager which camera to use for recording - the one on the indicator is present in the scene long enough to be considered as constant.
        _manager.CurrentAlternativeViewCamera = _currentAlternativeViewIndicator.Camera;
    }

    public void OnRecordVideoButtonPressed()
    {
        // Paths longer than 150 seconds ask for confirmation first; RecordVideo runs only if the
        // user picks Yes.
        if (_manager.Panel.OverviewPage.PathDuration > 150f) // 2 & 1/2 minutes should be plenty.
        {
            _manager.Panel.QuestionDialog.Show($"Note this Video may be large and take longer to upload as the Path is over {150} seconds long", EDialogButtons.YesCancel, RecordVideo, null, null);
            return;
        }

        RecordVideo();
    }

    public void RecordVideo()
    {
        // Only one head-view video is allowed per path; a null PathVideos list means there is
        // nothing to check.
        if (_headViewToggle.isOn && _manager.Panel.OverviewPage.CurrentPathAnalysisDefinition.PathVideos != null)
        {
            // Here we check that the current path doesn't already have a head-view video attached before setting up to record,
            // since that would break the requirement that only one video of this type is allowed per path.
            foreach (var video in _manager.Panel.OverviewPage.CurrentPathAnalysisDefinition.PathVideos)
            {
                if (video.Type == PathAnalysisManager.PathVideoType.HeadView)
                {
                    _manager.Panel.ErrorPanel.ShowError("Invalid Video Type", "The current path already has a head view video recording.", true);
                    return;
                }
            }
        }
        
        // Closes the box before recording starts. The state is not yet StartRecording at this
        // point, so the indicator is reactivated afterwards when it holds the recording camera.
        OnCloseButtonPressed(); // remove the Video Options Box from view in the UI

        if (_alternativeViewToggle.isOn && _currentAlternativeViewIndicator != null)
        {
            _currentAlternativeViewIndicator.gameObject.SetActive(true);
        }

        _manager.EnablePostRecordingVideoSetup();

        _manager.StartRecordingVideoCapture(true);
    }

    public void OnCancelRecordingVideoButtonPressed()
    {
        _manager.CaptureVideoNextRecording = false; // should already be false, but just in case...
        _manager.IsCapturingPostRecordingVideo = false; // should already be false, but just in case...
        _manager.DisablePostRecordingVideoSetup();
        _manager.Panel.OverviewPage.SetPlaybackToStart();
    }

    public void OnMuteUnmuteMicrophoneButtonPressed()
    {
        _manager.CaptureAudioInVideoRecordings = !_manager.CaptureAudioInVideoRecordings;
    }

    public void OnCloseButtonPressed()
    {
        // While recording, the indicator stays active because its camera is the recording source.
        if (_currentAlternativeViewIndicator != null && _manager.Panel.CurrentInterfaceState != InterfaceState.StartRecording)
        {
            _currentAlternativeViewIndicator.gameObject.SetActive(false);
        }

        gameObject.SetActive(false);
    }
}
