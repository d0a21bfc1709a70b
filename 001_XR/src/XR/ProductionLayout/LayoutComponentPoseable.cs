/*
 * Layout component for poseable models, adding a poseable type and pose string.
 */
namespace XR.ProductionLayout
{
    public class LayoutComponentPoseable : LayoutComponent
    {
        public PoseableType PoseableType;

        public string Pose;
    }
}
