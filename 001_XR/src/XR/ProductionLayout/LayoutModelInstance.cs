/*
 * Abstract, and adds no members to BaseLayoutModelInstance.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public abstract class LayoutModelInstance : BaseLayoutModelInstance
    {
    }
}
