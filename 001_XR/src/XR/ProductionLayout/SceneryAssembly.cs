/*
 * Layout model instance for scenery; Initialise sets its instance id, model name and CAD file in
 * one call, and ModelName can only be set there.
 */
using XR;
using XR.External;
namespace XR.ProductionLayout
{
    public class SceneryAssembly : LayoutModelInstance
    {
        public string ModelName
        {
            get;
            private set;
        }
        public void Initialise(CADFile cadFile, int instanceId, string modelName)
        {
            InstanceId = instanceId;
            ModelName = modelName;
            CadFile = cadFile;
        }
    }
}
