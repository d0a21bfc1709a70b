/*
 * Fades a waypoint label by player proximity and by closeness to a linked edit label. The trigger
 * callbacks track when the player's collider is inside the label's sphere, and each frame Update
 * measures both distances and sets the canvas alpha to the smaller of the two fades. Start seeds
 * the tracked state when the player is already within the sphere radius.
 */
using TMPro;
using UnityEngine;
using XR.Player;

namespace XR.Waypoints
{
	public class WaypointIndicatorLabelBase : MonoBehaviour
	{
		[SerializeField] private float _distanceToDisableLabelUserProximity = 1.5f;

		[Header("Label Hiding")]
		[SerializeField] private float _proximityToStartHidingWhenNearEditLabel = 2f;
		[SerializeField] private float _proximityToFullyHideWhenNearEditLabel = 1f;

		[Header("References")]
		[SerializeField] private TMP_Text _pointNameText;
		[SerializeField] private TMP_Text _pointDescriptionText;
		[SerializeField] private SphereCollider _sphereCollider;
		[SerializeField] private CanvasGroup _labelCanvasGroup;

		private bool _playerInTrackedRange;

		private WaypointIndicatorLabel _linkedEditLabel;
		/// <summary>
		/// float.MaxValue stands for not tracked and always yields full opacity in both fade
		/// functions.
		/// </summary>
		private float _distanceToUser = float.MaxValue;
		private float _distanceToLinkedEditLabel = float.MaxValue;

		private PlayerCollider _playerCollider;

		public void SetLabel(Waypoint waypoint)
		{
			_pointNameText.text = waypoint.Name;
			_pointDescriptionText.text = waypoint.Description;
		}

		public void SetLabelHeight(float yPosition) => transform.localPosition = new Vector3(0, yPosition, 0);

		public void SetLinkedEditLabel(WaypointIndicatorLabel editLabel)
		{
			_linkedEditLabel = editLabel;

			if (_linkedEditLabel == null)
				_distanceToLinkedEditLabel = float.MaxValue;
		}

		public void OnTriggerEnter(Collider other)
		{
			if (other.transform.gameObject.TryGetComponent(out PlayerCollider pc))
			{
				_playerCollider = pc;
				_playerInTrackedRange = true;
			}
		}

		public void OnTriggerExit(Collider other)
		{
			// Exits by any collider other than the one recorded on enter are ignored.
			if (_playerCollider == null || other.gameObject != _playerCollider.gameObject)
				return;

			_playerCollider = null;
			_playerInTrackedRange = false;
			// Restores full opacity at once; the next Update may lower it again for a nearby edit
			// label.
			SetLabelAlpha(1);
		}

		public virtual void SetBeingEditedState(bool isBeingEdited) { }

		protected virtual bool IsSettingUpTracking => Vector3.Distance(PlayerCollider.Instance.transform.position, transform.position) < _sphereCollider.radius;

		void Start()
		{
			if (_sphereCollider == null) _sphereCollider = GetComponentInChildren<SphereCollider>();

			if (IsSettingUpTracking)
			{
				_playerCollider = PlayerCollider.Instance;
				_playerInTrackedRange = true;
			}
		}

		void Update()
		{
			if (_linkedEditLabel != null)
				_distanceToLinkedEditLabel = Vector3.Distance(_linkedEditLabel.transform.position, transform.position);
			else
				_distanceToLinkedEditLabel = float.MaxValue;


			if (_playerInTrackedRange && _playerCollider != null)
				_distanceToUser = Vector3.Distance(_playerCollider.transform.position, transform.position);
			else
				_distanceToUser = float.MaxValue;

			// Taking the minimum lets whichever cause hides the label more win.
			SetLabelAlpha(Mathf.Min(GetLabelAlphaFromUserDistance(), GetLabelAlphaFromLinkedEditLabel()));
		}

		protected virtual void SetLabelAlpha(float alpha) => _labelCanvasGroup.alpha = alpha;

		private float GetLabelAlphaFromUserDistance()
		{
			if (_sphereCollider == null) _sphereCollider = GetComponent<SphereCollider>();

			// With the default 1.5 and a sphere radius of 3, a player 2.25 away gives (2.25 - 1.5)
			// / (3 - 1.5) = 0.5; closer than 1.5 gives 0, beyond 3 gives 1.
			if (_distanceToUser < _distanceToDisableLabelUserProximity)
				return 0;

			else if (_distanceToUser > _sphereCollider.radius)
				return 1;

			else
				return (_distanceToUser - _distanceToDisableLabelUserProximity) / (_sphereCollider.radius - _distanceToDisableLabelUserProximity);
		}

		/// <summary>
		/// With the defaults the label is fully opaque beyond 2 from the edit label, and 1.5 away
		/// gives (1.5 - 1) / (2 - 1) = 0.5.
		/// </summary>
		private float GetLabelAlphaFromLinkedEditLabel()
		{
			if (_linkedEditLabel == null)
				return 1;

			else if (_distanceToLinkedEditLabel > _proximityToStartHidingWhenNearEditLabel)
				return 1;

			else
				return (_distanceToLinkedEditLabel - _proximityToFullyHideWhenNearEditLabel) / (_proximityToStartHidingWhenNearEditLabel - _proximityToFullyHideWhenNearEditLabel);
		}
	}
}
