using Solrelia.OpenXR;
using UnityEngine;

/// <summary>
/// This class controls the major direction indicator for when the user
/// needs to go looking around the scene.
/// </summary>
public class DirectionViewModel : MonoBehaviour
{
	#region Data Members

	/// <summary>
	/// The GameObject containing the indicator.
	/// </summary>
	[SerializeField]
	private GameObject indicator;

	/// <summary>
	/// The angle before the indicator shows up.
	/// </summary>
	[SerializeField]
	private float angle = 45.0f;

	/// <summary>
	/// The target position that the indicator points towards.
	/// </summary>
	[SerializeField]
	private Transform target;

	private Transform _camera;
	#endregion Data Members

	#region MonoBehaviour Methods

	// Start is called before the first frame update
	private void Start()
	{
		_camera = Camera.main.transform;
	}

	// Update is called once per frame
	private void Update()
	{
		// Check if the current gaze ray is on a visible hologram.
		var gazeInfo = GazeManager.Instance.PointerRay;
		// The indicator is hidden whenever the gaze rests on a hologram, even when the target is
		// outside the angle.
		if (gazeInfo.IsOnHologram == false)
		{
			// If not on a hologram check the angle.
			if (Vector3.Angle(_camera.forward, target.position - _camera.position) > angle)
			{
				if (indicator.activeInHierarchy == false)
				{
					indicator.SetActive(true);
				}

				// Retarget the direction indicator.
				transform.rotation = Quaternion.LookRotation(
					_camera.forward,
					target.position - transform.position);
			}
			else
			{
				// If not far away from the camera view then
				// deactivate the indicator.
				if (indicator.activeInHierarchy == true)
				{
					indicator.SetActive(false);
				}
			}
		}
		else
		{
			// On a hologram.
			if (indicator.activeInHierarchy == true)
			{
				indicator.SetActive(false);
			}
		}
	}

	#endregion MonoBehaviour Methods
}
