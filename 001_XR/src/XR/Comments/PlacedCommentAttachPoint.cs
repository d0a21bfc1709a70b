/*
 * Destroying this attach point also destroys its assigned placed comment's GameObject, if one is
 * set.
 */
using Unity.XR.CoreUtils;
using UnityEngine;
using XR.Utility;

namespace XR.Comments
{
	public class PlacedCommentAttachPoint : MonoBehaviour
	{
		[SerializeField]
		private BasePlacedComment _attachedComment = null;

		private void OnDestroy()
		{
			if (_attachedComment != null)
			{
				Destroy(_attachedComment.gameObject);
			}
		}
	}
}
