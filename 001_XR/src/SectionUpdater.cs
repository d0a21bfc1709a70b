/*
 * Drives a plane or sphere clipping section by setting global shader keywords and values from a
 * transform: the assigned plane if there is one, otherwise this object. OnEnable and OnDisable
 * switch the matching keyword, and OnEnable pushes the values once. Update pushes them again only
 * when that transform's position or rotation changes.
 */
using UnityEngine;

public class SectionUpdater : MonoBehaviour
{
	private enum Type
	{
		Plane,
		Sphere,
		None
	}

	[SerializeField]
	private Type SectionerType = Type.None;

	[SerializeField]
	private Transform plane;

	/// <summary>
	/// Sent to shaders as _Radius inside SetSection.
	/// </summary>
	private float SphereRadius = 0.5f;

	/// <summary>
	/// Last position and rotation sent, compared each frame to detect movement.
	/// </summary>
	private Vector3 tempPos;
	private Quaternion tempRot;

	#region Unity Methods

	private void Start()
	{
		if (SectionerType == Type.Plane)
		{
			Shader.EnableKeyword("CLIP_PLANE");
		}
		else if (SectionerType == Type.Sphere)
		{
			Shader.EnableKeyword("CLIP_SPHERE");
		}
	}

	private void Update()
	{
		if (plane != null)
		{
			if (tempPos != plane.position || tempRot != plane.rotation)
			{
				tempPos = plane.position;
				tempRot = plane.rotation;

				SetSection();
			}
		}
		else
		{
			if (tempPos != transform.position || tempRot != transform.rotation)
			{
				tempPos = transform.position;
				tempRot = transform.rotation;

				SetSection();
			}
		}
	}

	private void OnEnable()
	{
		switch (SectionerType)
		{
			case Type.Plane:
				Shader.EnableKeyword("CLIP_PLANE");
				break;

			case Type.Sphere:
				Shader.EnableKeyword("CLIP_SPHERE");
				break;

			default:
				break;
		}

		SetSection();
	}

	private void OnDisable()
	{
		switch (SectionerType)
		{
			case Type.Plane:
				Shader.DisableKeyword("CLIP_PLANE");
				break;

			case Type.Sphere:
				Shader.DisableKeyword("CLIP_SPHERE");
				break;

			default:
				break;
		}
	}

	/// <summary>
	/// Also clears the keyword on quit, as OnDisable does.
	/// </summary>
	private void OnApplicationQuit()
	{
		switch (SectionerType)
		{
			case Type.Plane:
				Shader.DisableKeyword("CLIP_PLANE");
				break;

			case Type.Sphere:
				Shader.DisableKeyword("CLIP_SPHERE");
				break;

			default:
				break;
		}
	}

	private void OnDestroy()
	{

	}

	#endregion Unity Methods

	#region Private Methods

	private void SetSection()
	{
		if (plane != null)
		{
			Shader.SetGlobalVector("_SectionPoint", plane.position);
		}
		else
		{
			Shader.SetGlobalVector("_SectionPoint", transform.position);
		}

		switch (SectionerType)
		{
			case Type.Plane:
				if (plane != null)
				{
					// Both axes are negated; forward is sent as the plane direction and right as a
					// second direction.
					Shader.SetGlobalVector("_SectionPlane", -plane.forward);
					Shader.SetGlobalVector("_SectionPlane2", -plane.right);
				}
				else
				{
					Shader.SetGlobalVector("_SectionPlane", -transform.forward);
					Shader.SetGlobalVector("_SectionPlane2", -transform.right);
				}
				break;

			case Type.Sphere:
				Shader.SetGlobalFloat("_Radius", SphereRadius);
				break;

			default:
				break;
		}
	}

	#endregion Private Methods

	#region Public Methods

	public void IncreaseSphereSize()
	{
		SphereRadius += 0.01f;
	}

	public void DecreaseSphereSize()
	{
		// Clamped at zero, e.g. 0.005 minus 0.01 gives 0. The new radius reaches shaders on the
		// next SetSection call, which runs on enable or when the transform moves.
		SphereRadius -= 0.01f;
		if (SphereRadius < 0)
		{
			SphereRadius = 0;
		}
	}

	#endregion Public Methods
}
