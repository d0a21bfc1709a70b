/*
 * Applies the graphics settings' small-mesh screen percentage as the LOD 0 transition height of a
 * supplied set of LOD groups. The value is applied when the groups are set and again on every
 * change event, which is subscribed in Awake and removed in OnDestroy. Before any groups are set,
 * a change does nothing.
 */
using Solrelia.GraphicsSettings;
using UnityEngine;

namespace XR.UI
{
	public class LODGroupsHandler : MonoBehaviour
	{
		private LODGroup[] _lodGroups;

		public void SetLODGroups( ref LODGroup[] lodGroups )
		{
			_lodGroups = lodGroups;
			OnPercentageChanged();
		}

		private void OnPercentageChanged()
		{
			if ( _lodGroups == null )
			{
				return;
			}

			float percentage = GraphicsSettingsManager.Instance.CurrentInUseSmallMeshScreenPercentage;
			LOD[] targetLODs = null;
			foreach ( LODGroup lodGroup in _lodGroups )
			{
				targetLODs = lodGroup.GetLODs();
				targetLODs[ 0 ].screenRelativeTransitionHeight = percentage;
				lodGroup.SetLODs( targetLODs );
			}
		}

		private void Awake()
		{
			GraphicsSettingsManager.Instance.OnSmallMeshScreenPercentageChanged += OnPercentageChanged;
		}

		private void OnDestroy()
		{
			GraphicsSettingsManager.Instance.OnSmallMeshScreenPercentageChanged -= OnPercentageChanged;
		}
	}
}
