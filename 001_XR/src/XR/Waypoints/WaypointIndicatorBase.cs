/*
 * Places and styles a waypoint's marker in the scene from its Waypoint data. SetWaypointDefinition
 * links marker and waypoint both ways, then UpdateVisuals copies position, yaw and text and picks
 * which type node, label height and projector are shown. Disable clears the link, resets the
 * transform and hides the object, and SetVisible refuses to show a marker with no waypoint.
 */
using UnityEngine;

namespace XR.Waypoints
{
	public class WaypointIndicatorBase : MonoBehaviour, IWaypointIndicator
	{
		[SerializeField] private WaypointIndicatorLabel _label;

		[Header("Indicator Nodes")]
		[SerializeField] private GameObject _waypointTypeIndicatorFeet;
		[Space]
		[SerializeField] private GameObject _waypointTypeIndicatorView;

		[Header("Vertical Position Indicators")]
		[SerializeField] private Projector _projector;
		[SerializeField] private float _labelHeightAboveFeetIndicator = 1.8f;
		[SerializeField] private float _labelHeightAboveViewIndicator = 0.5f;

		protected Waypoint _waypointDefinition;
		public Waypoint PointDefinition { get => _waypointDefinition; }
		public WaypointIndicatorLabel Label { get => _label; }
		public Transform Transform { get => transform; }


		public virtual void SetWaypointDefinition(Waypoint waypoint)
		{
			_waypointDefinition = waypoint;
			// The back-link lets code holding the waypoint reach this marker, as teleporting does
			// through LinkedIndicator.
			waypoint.LinkedIndicator = this;

			UpdateVisuals();
			gameObject.SetActive(true);
		}


		public virtual void UpdateVisuals(bool updatePosition = true)
		{
			if (updatePosition)
				transform.localPosition = _waypointDefinition.WaypointPosition;

			// Only the yaw is applied; ViewRotation is taken as degrees about the vertical axis.
			transform.localRotation = Quaternion.Euler(new Vector3(0, _waypointDefinition.ViewRotation, 0));

			if (_label != null)
				_label.SetLabel(_waypointDefinition);

			UpdateIndicatorType();
		}

		protected void UpdateIndicatorType()
		{
			// FeetPosition and Undefined both show the feet node, while ViewPosition shows the
			// view node.
			_waypointTypeIndicatorFeet.SetActive(_waypointDefinition.Type == WaypointType.FeetPosition || _waypointDefinition.Type == WaypointType.Undefined);
			_waypointTypeIndicatorView.SetActive(_waypointDefinition.Type == WaypointType.ViewPosition);

			if (_label != null)
				_label.SetLabelHeight(_waypointDefinition.Type == WaypointType.ViewPosition ? _labelHeightAboveViewIndicator : _labelHeightAboveFeetIndicator);

			if (_projector != null)
				_projector.enabled = _waypointDefinition.Type == WaypointType.ViewPosition;
		}

		public void Disable()
		{
			_waypointDefinition = null;

			transform.localPosition = Vector3.zero;
			transform.rotation = Quaternion.identity;

			SetBeingEditedState(false);
			if (_label != null)
				_label.SetLinkedEditLabel(null);
			gameObject.SetActive(false);
		}

		public void SetBeingEditedState(bool isBeingEdited)
		{
			if (_label != null)
				_label.SetBeingEditedState(isBeingEdited);
		}

		/// <summary>
		/// After Disable the definition is null, so this keeps the marker hidden even when asked to
		/// show it.
		/// </summary>
		public void SetVisible(bool visibility) => gameObject.SetActive(visibility && _waypointDefinition != null);
	}
}
