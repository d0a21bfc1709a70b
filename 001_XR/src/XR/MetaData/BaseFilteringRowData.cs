/*
 * Displays one row of the filtering list, bound to a FilteringInfoData whose key it shows and
 * whose visibility it mirrors. Initialise subscribes to the data's change event and Deactivate
 * unsubscribes, so a pooled row should be deactivated before it is bound to other data. Pressing
 * the row writes the new state into the data, and the data's event then comes back through
 * SetVisibilityState into the subclass's UpdateRowVisuals.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;

namespace XR.MetaData
{
	public abstract class BaseFilteringRowData : MonoBehaviour
	{
		[SerializeField]
		private TMP_Text _dataText = default;
		[SerializeField]
		private Graphic _rowColorImage = default;
		[SerializeField]
		private Color _rowColorEven = Color.clear;
		[SerializeField]
		private Color _rowColorOdd = Color.grey;
		[SerializeField]
		protected bool _isVisible = true;

		/// <summary>
		/// Null until Initialise and again after Deactivate; both OnRowButtonPressed overloads need
		/// it set.
		/// </summary>
		private FilteringInfoData _linkedData;

		public void Initialise(FilteringInfoData linkedData)
		{
			_linkedData = linkedData;
			_isVisible = linkedData.Visible;
			_dataText.text = linkedData.ItemKey;

			linkedData.VisibleStateChanged += OnLinkedDataVisibleStateChanged;

			UpdateRowVisuals();
		}

		public void Deactivate()
		{
			gameObject.SetActive(false);
			_dataText.text = "";
			if (_linkedData != null)
			{
				_linkedData.VisibleStateChanged -= OnLinkedDataVisibleStateChanged;
			}
			_linkedData = null;
		}

		public void SetRowColourState(bool isEvenColouredRow)
		{
			_rowColorImage.color = isEvenColouredRow ? _rowColorEven : _rowColorOdd;
		}
		
		public void OnRowButtonPressed()
		{
			// Requests the opposite of the row's current state; the row itself only changes when
			// the data raises its change event.
			OnRowButtonPressed(!_isVisible);
		}

		public void OnRowButtonPressed(bool isVisible)
		{
			_linkedData.SetVisibleState(isVisible, true);
		}

		public void SetVisibilityState(bool visible)
		{
			_isVisible = visible;
			UpdateRowVisuals();
		}

		protected abstract void UpdateRowVisuals();

		private void OnLinkedDataVisibleStateChanged(bool visible)
		{
			SetVisibilityState(visible);
		}
	}
}
