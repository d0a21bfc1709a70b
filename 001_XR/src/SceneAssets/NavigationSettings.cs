/*
 * Reports the world-space bounds of the required BoxCollider on this GameObject.
 */
using UnityEngine;

namespace SceneAssets
{
	[RequireComponent(typeof(BoxCollider))]
    public class NavigationSettings : AbstractBounds
    {
        public override Bounds GetBounds()
        {
            return GetComponent<BoxCollider>().bounds;
        }
    }
}
