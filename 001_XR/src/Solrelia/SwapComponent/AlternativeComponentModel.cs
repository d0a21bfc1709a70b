using UnityEngine;
using XR.External;
using XR.ProductionLayout;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Sits on the root of an alternative model loaded for a part and links it back to the part's
    /// OriginalComponentModel, the CAD file it was loaded from and the component instance it was
    /// loaded as.
    /// </summary>
    public class AlternativeComponentModel : MonoBehaviour
    {
        private ModelTriangleDefinitionTracker _modelTriangleTracker;

        public OriginalComponentModel OriginalComponentModel { get; private set; }

        /// <summary>
        /// The CAD file this alternative was loaded from; its Id tells alternatives apart.
        /// </summary>
        public CADFile AlternativeModelCADFile { get; private set; }

        /// <summary>
        /// The component instance the alternative model was loaded as.
        /// </summary>
        public ComponentInstance ComponentInstance { get; private set; }

        /// <summary>
        /// The (negative) instance ID the alternative model was loaded under.
        /// </summary>
        public int ComponentInstanceID { get; private set; }

        /// <summary>
        /// Whether this alternative is the model shown for its part; set by OriginalComponentModel.
        /// </summary>
        public bool IsCurrentlyVisible { get; set; }

        /// <summary>
        /// The grouping indicator of this alternative while its part is grouped; null otherwise.
        /// </summary>
        public GroupedComponent GroupedComponent { get; set; }

        /// <summary>
        /// The triangle counter that model loading put on the alternative's root.
        /// </summary>
        public ModelTriangleDefinitionTracker ModelTriangleDefinitionTracker
        {
            get
            {
                if (_modelTriangleTracker == null)
                {
                    _modelTriangleTracker = GetComponentInChildren<ModelTriangleDefinitionTracker>(true);
                }
                return _modelTriangleTracker;
            }
        }

        /// <summary>
        /// Links this alternative to the part it stands in for and to the component instance it was
        /// loaded as, which is told about this alternative in turn.
        /// </summary>
        public void SetAlternativeProperties(OriginalComponentModel originalComponentModel, CADFile alternativeModelCADFile, ComponentInstance componentInstance)
        {
            OriginalComponentModel = originalComponentModel;
            AlternativeModelCADFile = alternativeModelCADFile;
            ComponentInstance = componentInstance;

            if (componentInstance != null)
            {
                ComponentInstanceID = componentInstance.InstanceId;
                componentInstance.SetAlternativeComponentModelReference(this);
            }

            _modelTriangleTracker = GetComponentInChildren<ModelTriangleDefinitionTracker>(true);
        }
    }
}
