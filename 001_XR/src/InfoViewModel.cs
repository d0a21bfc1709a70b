/*
 * Slides a text message into view by moving the RectTransform pivot, holds it for showTime, then
 * slides it back out. Update steps it through opening, showing and closing flags.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Displays information messages as a pop down.
/// </summary>
public class InfoViewModel : MonoBehaviour
{
	#region Data Members

	public float showTime = 3.0f;

	public Text infoText;
	private Vector2 _pivot = new Vector2(0.5f, -0.3f);
	private float _hideTime;
	private bool _isClosing;
	private bool _isOpening;
	private bool _isShowing;

	private RectTransform _rectTransform;
	#endregion Data Members

	#region Properties

	/// <summary>
	/// Set in Awake, so it refers to the last instance that woke.
	/// </summary>
	public static InfoViewModel Instance
	{
		get;
		private set;
	}

	#endregion Properties

	#region Methods

	public void Hide()
	{
		if (_isShowing || _isOpening)
		{
			_isOpening = false;
			_isShowing = false;
			_isClosing = true;
		}
	}

	public void ShowInfo(string message)
	{
		infoText.text = message;

		// A new message while shown only restarts the hold timer; otherwise the panel opens again
		// from its current pivot, even partway through closing.
		if (_isShowing)
		{
			_hideTime = Time.time + showTime;
		}
		else
		{
			_isOpening = true;
		}
	}

	#endregion Methods

	#region MonoBehaviour Methods

	private void Awake()
	{
		Instance = this;
	}

	// Start is called before the first frame update
	private void Start()
	{
		_rectTransform = GetComponent<RectTransform>();
		_rectTransform.pivot = _pivot;
	}

	// Update is called once per frame
	private void Update()
	{
		if (_isOpening)
		{
			// Pivot y rises from -0.3 to 1 at 4 per second, taking about 0.33 s; closing falls at
			// 2 per second and takes about 0.65 s.
			_pivot.y += Time.deltaTime * 4.0f;
			if (_pivot.y >= 1.0f)
			{
				_pivot.y = 1.0f;
				_isOpening = false;
				_isShowing = true;
				_hideTime = Time.time + showTime;
			}

			_rectTransform.pivot = _pivot;
		}
		else
		{
			if (_isShowing)
			{
				if (Time.time > _hideTime)
				{
					_isShowing = false;
					_isClosing = true;
				}
			}
			else if (_isClosing)
			{
				_pivot.y -= Time.deltaTime * 2.0f;
				if (_pivot.y < -0.3f)
				{
					_pivot.y = -0.3f;
					_isClosing = false;
				}

				_rectTransform.pivot = _pivot;
			}
		}
	}

	#endregion MonoBehaviour Methods
}
