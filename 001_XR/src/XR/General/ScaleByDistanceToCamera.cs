using System.Xml.Serialization;
using Ionic.Zip;
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
	/// <summary>
	/// Given an element in the scene, this script will scale the element based on its distance to the camera. 
	/// Once an element is at the set threshold, the element will reach its scale and stay that scale from that distance on.
	/// </summary>
	public class ScaleByDistanceToCamera : MonoBehaviour
	{
		[SerializeField]
		private float _scaleWhenNear = 0.1f; // object's scale when near

		[SerializeField]
		private float _scaleWhenFar = 1f; // object's scale when far

		[SerializeField]
		private float _nearDistance = 1f; // distance at which object will be scaled as being "near"

		[SerializeField]
		private float _farDistance = 10f; // distance at which object will be scaled as being "far"

		[SerializeField]
		private bool _ignoreParentScale = true; // used to set whether or not to ignore scale of parent transform (if any)

		private Transform _cameraTransform;
		private float _scalingDistance;
		private Vector3 _scale = new Vector3();

		void Start()
		{
			_cameraTransform = Camera.main.transform;

			// Cached once in Start, so later changes to the near or far distance are not picked
			// up. If both are equal this is zero, but the lerp branch is then unreachable.
			_scalingDistance = _farDistance - _nearDistance; // distance at which to scale object
		}

		void Update()
		{
			float newScale;

			// get distance between transform and camera transform
			var distance = Vector3.Distance(_cameraTransform.position, transform.position);

			// get scale for object based on the distance to the camera
			if (distance <= _nearDistance)
			{
				newScale = _scaleWhenNear;
			}
			else if (distance >= _farDistance)
			{
				newScale = _scaleWhenFar;
			}
			else
			{
				// Example: near 1, far 10, scale 0.1 to 1; at distance 5.5 the fraction is 4.5 / 9
				// = 0.5, giving 0.55.
				newScale = Mathf.Lerp(_scaleWhenNear, _scaleWhenFar, (distance - _nearDistance) / (_scalingDistance));
			}

			// ignore parent scale, if desired, by dividing by parent scale
			if (_ignoreParentScale && transform.parent != null)
			{
				// Only the parent's x lossy scale is used, so the result keeps a uniform world
				// size only when the parent scale is uniform.
				newScale /= transform.parent.lossyScale.x;
			}

			// set transform's local scale
			_scale.Set(newScale, newScale, newScale);
			transform.localScale = _scale;
		}
	}
}
