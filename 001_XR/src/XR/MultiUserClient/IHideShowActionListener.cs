/*
 * Applies hide/show visibility by instance name, mirroring the calls on IHideShowActionHandler.
 */
namespace XR.MultiUserClient
{
    public interface IHideShowActionListener
    {
        void SetActionHandler(IHideShowActionHandler handler);
        void SetInstanceVisibility(bool visibility, string instanceName);
        void ShowAllInstances();
    }
}
