/*
 * The most recently awakened instance exposes its transform statically; the property returns null
 * after that instance is destroyed.
 */
using UnityEngine;

namespace XR.General
{
	public class XROriginManager : MonoBehaviour
	{
		private static XROriginManager _instance;
		public static Transform Transform =>
			_instance == null
				? null
				: _instance.transform;

		private void Awake()
		{
			_instance = this;
		}

		private void OnDestroy()
		{
			if (_instance == this)
			{
				_instance = null;
			}
		}
	}
}
