/*
 * Selection callback; the gaze ray argument defaults to null when omitted.
 */
namespace XR.General
{
    public interface ISelectionHandler
    {
        void OnSelect(IGazeRay rayHandler = null);
    }
}
