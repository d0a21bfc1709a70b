using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace XR.Keyboard
{
	/// <summary>
	/// A text cursor that periodically blinks. 
	/// The pivot position should be set to the upper-left corner when
	/// used in the keyboard and it should be a child of (but not
	/// affected by a ContentSizeFitter) the content of the text component.
	/// </summary>
	[RequireComponent(typeof(Image))]
	public class TextCursor : MonoBehaviour
	{
		/// <summary>
		/// How many blinks per second.
		/// </summary>
		[SerializeField]
		float _blinksPerSecond = 0.6f;

		#region Fields

		private bool _isInitialised;

		private Image _image;
		private RectTransform _rect;

		/// <summary>
		/// The next unscaled time at which visibility flips.
		/// </summary>
		private float _blinkTime;
		private Vector2 _anchor;

		#endregion Fields

		#region Public Methods
		
		/// <summary>
		/// Move the cursor to the position specified. The position is in the local space
		/// of the text component (but not of the input field).
		///
		/// The cursor blinking starts over and always stays visible just after being moved.
		/// </summary>
		/// <param name="position">Local x position in text component space.</param>
		public void SetPosition(float position)
		{
			// May run before Awake when the keyboard places the cursor during its own setup.
			if(!_isInitialised)
			{
				Initialise();
			}

			_anchor.x = position;
			_rect.anchoredPosition = _anchor;
			
			// The image is hidden and the blink time reset, so the next Update shows it at once.
			_image.enabled = false;
			_blinkTime = 0.0f;
		}
		#endregion Public Methods

		#region Private Methods
		private void Initialise()
		{
			_image = GetComponent<Image>();
			_rect = (RectTransform)transform;
			_anchor = _rect.anchoredPosition;

			_isInitialised = true;
		}
		#endregion Private Methods

		#region Lifecycle Methods

		private void Awake()
		{
			if(!_isInitialised)
			{
				Initialise();
			}
		}

		private void Update()
		{
			if (Time.unscaledTime >= _blinkTime)
			{
				// Toggle visibility of the image
				_image.enabled = !_image.enabled;

				// Predict next blink
				_blinkTime = Time.unscaledTime + _blinksPerSecond;
			}
		}
		#endregion Lifecycle Methods
	}
}
