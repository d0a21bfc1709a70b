/*
 * Shows a sprite for the gesture mode reported by the gesture manager. It polls the manager every
 * frame but only changes the sprite when the gesture differs from the last one seen. Gestures that
 * have no sprite hide the renderer.
 */
using Solrelia.OpenXR;
using UnityEngine;
using XR.General;

/// <summary>
/// Control displaying the current gesture mode.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class GestureModeViewModel : MonoBehaviour
{
	#region Data Members

	[SerializeField]
	private Sprite followSprite;

	[SerializeField]
	private Sprite revolveSprite;

	[SerializeField]
	private Sprite rotateSprite;

	[SerializeField]
	private Sprite zoomSprite;

	private GestureAction _gesture;
	private GestureManager _gestureManager;
	private bool _isShowing;
	private SpriteRenderer _spriteRenderer;
	#endregion Data Members

	#region MonoBehaviour Methods

	private void Awake()
	{
		_spriteRenderer = GetComponent<SpriteRenderer>();
	}

	// Start is called before the first frame update
	private void Start()
	{
		_gestureManager = GestureManager.Instance;
		// The sprite starts hidden. If the manager's first gesture equals the default value of
		// _gesture, Update sees no change and the sprite stays hidden.
		_spriteRenderer.enabled = false;
	}

	// Update is called once per frame
	private void Update()
	{
		if (_gestureManager.CurrentGesture != _gesture)
		{
			_gesture = _gestureManager.CurrentGesture;

			switch (_gesture)
			{
				case GestureAction.Follow:
					_spriteRenderer.sprite = followSprite;
					break;

				case GestureAction.RotateAboutY:
					_spriteRenderer.sprite = revolveSprite;
					break;

				case GestureAction.RotateHV:
					_spriteRenderer.sprite = rotateSprite;
					break;

				case GestureAction.Zoom:
					_spriteRenderer.sprite = zoomSprite;
					break;

				default:
					_spriteRenderer.sprite = null;
					break;
			}

			// The renderer is shown only when a sprite was chosen, so the default case hides it.
			_isShowing = _spriteRenderer.sprite != null;
			if (_isShowing != _spriteRenderer.enabled)
			{
				_spriteRenderer.enabled = _isShowing;
			}
		}
	}

	#endregion MonoBehaviour Methods
}
