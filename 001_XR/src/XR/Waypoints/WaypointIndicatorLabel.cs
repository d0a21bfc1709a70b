/*
 * Adds an editing marker to the waypoint label, disables its box collider while the label is fully
 * transparent, and counts the player as in range at start while a panoramic is shown.
 */
using System;
using UnityEngine;

namespace XR.Waypoints
{
	public class WaypointIndicatorLabel : WaypointIndicatorLabelBase
	{
		[SerializeField] private GameObject _editingIndicator;

		[SerializeField] private BoxCollider _boxCollider;

		public Action<bool> OnColliderActiveStateChanged;

		public override void SetBeingEditedState(bool isBeingEdited) => _editingIndicator.SetActive(isBeingEdited);
		
		protected override void SetLabelAlpha(float alpha)
		{
			base.SetLabelAlpha(alpha);

			// Only a fully transparent label loses its collider.
			if(_boxCollider != null) SetColliderInteractability(alpha > 0);
		}

		protected override bool IsSettingUpTracking => base.IsSettingUpTracking || ApplicationManager.Instance.IsInPanoramic;

		private void SetColliderInteractability(bool interactable)
		{
			_boxCollider.enabled = interactable;
		}
	}
}
