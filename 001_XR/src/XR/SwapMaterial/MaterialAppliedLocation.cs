/*
 * Where a saved material was applied: node instance name plus part name.
 */
namespace XR.SwapMaterial
{
    public class MaterialAppliedLocation
    {
        public string InstanceName;
        public string PartName;
    }
}
