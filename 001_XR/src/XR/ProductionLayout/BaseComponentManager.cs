/*
 * Declares an abstract class that adds no members to its inherited base.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public abstract class BaseComponentManager : BaseComponentManagerBase
    {
    }
}
