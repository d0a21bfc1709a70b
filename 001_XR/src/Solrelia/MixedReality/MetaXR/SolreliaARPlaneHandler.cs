/*
 * Keeps an AR plane's border transform scaled to the plane's size and switches the renderers and
 * colliders under this object on or off together. OnEnable collects those components, subscribes
 * to the plane's boundaryChanged event and applies the current size once. OnDestroy unsubscribes.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Solrelia.MixedReality.MetaXR
{
	public class SolreliaARPlaneHandler : MonoBehaviour
	{
		[SerializeField] private ARPlane _arPlane;
		[SerializeField] private Transform _arPlaneBorder;

		private MeshRenderer[] _meshRenderers;
		private MeshCollider[] _meshColliders;

		public void SetPlaneVisibility(bool visibility)
		{
			foreach (var r in _meshRenderers)
			{
				r.enabled = visibility;
			}
			foreach (var c in _meshColliders)
			{
				c.enabled = visibility;
			}
		}

		//Updates the AR plane border boundaries
		private void ARPlaneBoundaryChanged(ARPlaneBoundaryChangedEventArgs arPlaneBoundaryChangedEventArgs)
		{
			Vector2 size = arPlaneBoundaryChangedEventArgs.plane.size;
			// The Vector2 size becomes a Vector3 with z = 0, so a plane of 2 by 1.5 m gives a
			// localScale of (2, 1.5, 0).
			_arPlaneBorder.localScale = size;
		}

		private void OnEnable()
		{
			// The true argument includes inactive children, and the arrays are refilled on every
			// enable, so they cover children added since the last enable.
			_meshRenderers = this.GetComponentsInChildren<MeshRenderer>(true);
			_meshColliders = this.GetComponentsInChildren<MeshCollider>(true);

			if (_arPlane == null)
			{
				// With no plane assigned, every renderer and collider is hidden and no event
				// subscription is made.
				SetPlaneVisibility(false);
				return;
			}

			_arPlane.boundaryChanged += ARPlaneBoundaryChanged;

			// Applies the plane's current size right away so the border matches before any
			// boundary change event arrives.
			ARPlaneBoundaryChanged(new ARPlaneBoundaryChangedEventArgs(_arPlane));
		}

		private void OnDestroy()
		{
			if (_arPlane != null)
			{
				_arPlane.boundaryChanged -= ARPlaneBoundaryChanged;
			}
		}
	}
}
