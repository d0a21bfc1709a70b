/*
 * Extends the shared CAD model behaviour with section-box updates, and refreshes meshes when the
 * model's transform comes back to its stored values.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
	public class CadModelBehaviour : BaseCadModelBehaviour
	{
		private SectionBoxUpdater _sectionBoxUpdater;

		public void Initialise(Transform modelContainer, SectionBoxUpdater sectionBoxUpdater)
		{
			Debug.Log($"CadModelBehaviour.Initialise({modelContainer}, {sectionBoxUpdater})");

			Initialise(modelContainer);
			_sectionBoxUpdater = sectionBoxUpdater;
		}

		protected override void UpdateScale(bool isScaling, bool hasTransformChanged)
		{
			base.UpdateScale(isScaling, hasTransformChanged);

			if (_sectionBoxUpdater != null)
			{
				_sectionBoxUpdater.UpdateSectioning();
			}

			// Meshes under the assembly root are passed to ModifyMeshes only when the container's
			// local position, rotation and scale all equal the stored _position, _rotation and
			// _scale, and the navigation and assembly singletons exist.
			if (hasTransformChanged && _modelContainer.localPosition == _position && _modelContainer.localRotation == _rotation && _modelContainer.localScale == _scale)
			{
				if (NavigationManager.Instance != null && XR.Assembly.AssemblyManager.Instance != null && XR.Assembly.AssemblyManager.Instance.Root != null)
				{
					NavigationManager.Instance.ModifyMeshes(XR.Assembly.AssemblyManager.Instance.Root.transform, XR.Assembly.AssemblyManager.Instance.Root.transform);
				}
			}
		}
	}
}
