/*
 * Receives the arrays of teleport area objects and teleport point objects.
 */
using UnityEngine;

namespace SceneAssets
{
	public interface ITeleportController
	{
		void SetTeleportAreas(GameObject[] areas);

		void SetTeleportPoints(GameObject[] points);
	}
}
