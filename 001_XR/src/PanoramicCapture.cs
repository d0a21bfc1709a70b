using System.Net;
using System.Threading.Tasks;
using Solrelia.OpenXR;
using XR.External;
using UnityEngine;

/// <summary>
/// Script responsible for 360 image captures of the environment which can be uploaded to the user's TVP.
/// </summary>
public class PanoramicCapture : MonoBehaviour
{
    private static readonly WaitForEndOfFrame _frameEnd = new WaitForEndOfFrame();

    private InteractionMenuLayoutManager _interactionMenuLayoutManager;
    private SolreliaControllerManager _controllerManager;
    private GazeManager _gazeManager;

    /// <summary>
    /// Capture a panoramic view of the environment from the camera.
    /// </summary>
    public void Capture360Image()
    {
        // Remove visual artifacts that will be disruptive to 360 image.
        SetVisualElementsActiveState(false);

        // The pointer, menu and hands stay hidden until the capture callback runs, and they are
        // restored there.
        ApplicationManager.Instance.MediaCaptureManager.Record360Image().OnImageRecorded += Upload360Picture;
    }

    private void SetVisualElementsActiveState(bool active)
    {
        GazeManager.Instance.PointerRay.SetPointerVisible(active);
        InteractionMenuManager.Instance.SetMenuActive(active, false);

        if (active)
        {
            _controllerManager.SetBothHandState(HandVisualsDisplay.Controller);
        }
        else
        {
            // Sets Unknown to hide the hand visuals during capture; Controller restores them.
            _controllerManager.SetBothHandState(HandVisualsDisplay.Unknown);
        }
    }

    private async void Upload360Picture(Texture2D texture)
    {
        // Re-render objects
        SetVisualElementsActiveState(true);

        byte[] imageData = texture.EncodeToPNG();

        async Task<(HttpStatusCode, string)> ExportImageAsync() 
            => await WebClientManager.Instance.ExportImageAsync(imageData, "360ViewerImage");

        // The upload is awaited so the main thread keeps rendering while it runs.
        (HttpStatusCode, string) response;
        try
        {
            response = await Task.Run(ExportImageAsync);
        }
        catch (System.Exception ex)
        {
            _interactionMenuLayoutManager.ErrorVM.ShowError("Error Uploading 360 Image", $"Error: {ex.Message}", true);
            return;
        }

        var error = response.Item2;

        // Any non-empty error string counts as a failure, whatever the status code.
        if (!string.IsNullOrEmpty(error))
        {           
            _interactionMenuLayoutManager.ErrorVM.ShowError("Error Uploading 360 Image", $"Error: {error}        Return Code: {response.Item1}", true);
            return;
        }

        _interactionMenuLayoutManager.MessageVM.ShowMessage("360 Image Upload Success", "360 image successfully captured and uploaded to the TVP.");
    }

    private void Awake()
    {
        _interactionMenuLayoutManager = InteractionMenuLayoutManager.Instance;
        _controllerManager = SolreliaControllerManager.Instance;
        _gazeManager = GazeManager.Instance;
    }
}
