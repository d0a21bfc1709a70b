/*
 * Keeps this object, which survives scene loads, at the midpoint of two transforms and, when
 * rotation is enabled, turned toward the first transform. SetPoints places it at once by calling
 * Update directly. Clear drops both points, after which Update stops moving the object.
 */
using UnityEngine;

namespace XR.General
{
	public class OrientBetweenTwoPointsBehaviour : MonoBehaviour
	{
		[SerializeField]
		private Transform _pointA;
		
		[SerializeField]
		private Transform _pointB;

		private bool _rotationEnabled;

		private void Awake()
		{
			DontDestroyOnLoad(gameObject);
		}
		
		public void SetPoints( Transform pointA, Transform pointB, bool rotationEnabled )
		{
			_pointA = pointA;
			_pointB = pointB;
			_rotationEnabled = rotationEnabled;
			transform.position = CalculateAveragePosition();
			if ( _rotationEnabled == true )
			{
				var currentRotation = transform.rotation;
				transform.LookAt(_pointA, transform.up);
				transform.rotation = currentRotation;
			}
			Update();
		}

		private Vector3 CalculateAveragePosition()
		{
			// For example, points at (0,0,0) and (2,4,0) give (1,2,0).
			return ( _pointA.position + _pointB.position ) / 2;
		}

		public void Clear()
		{
			_pointA = null;
			_pointB = null;
		}

		private void Update()
		{
			if (_pointA == null || _pointB == null)
			{
				return;
			}
			transform.position = CalculateAveragePosition();
			if ( _rotationEnabled == true )
			{
				transform.LookAt(_pointA, transform.up);
			}
		}
	}
}
