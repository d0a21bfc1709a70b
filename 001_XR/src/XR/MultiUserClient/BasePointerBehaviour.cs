/*
 * Shows a networked laser pointer. The hosting client samples its own pointer and sends it to the
 * server, while other clients ease towards the received transform and draw the beam and cursor. A
 * subclass supplies the ray through GetPointerData. It must set _pointerNetworkBehaviour before
 * Start, which applies the networked laser visual state and subscribes to its changes, and must
 * set _networkTransform before the first Update.
 */
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
	public abstract class BasePointerBehaviour : MonoBehaviour, IPointerBehaviour
	{
		[SerializeField]
		private GameObject visuals;

		[SerializeField] 
		private Transform pointer;

		[SerializeField] 
		protected Transform cursor;

		[SerializeField]
		private GameObject pointerStart;

		[SerializeField]
		private GameObject pointerEnd;

		protected PointerNetworkBehaviour _pointerNetworkBehaviour;
		
		protected Transform _networkTransform;
		
		private Vector3 _position;
		private Quaternion _rotation;
		/// <summary>
		/// The latest values from SetTransform; non-hosting clients ease towards them.
		/// </summary>
		private float _length;

		/// <summary>
		/// Counts down to the next send. Starting at 1 makes the first hosting frame send at once,
		/// and later sends happen every UPDATE_FRAMES (6) frames.
		/// </summary>
		private int _updateFrame = 1;
		private const int UPDATE_FRAMES = 6;

		/// <summary>
		/// Beam scale template with 0.002 thickness on x and y; z is replaced by the length.
		/// </summary>
		private Vector3 _pointerScale = new Vector3(0.002f, 0.002f, 0f);
		private Vector3 _pointerPosition = new Vector3(0f, 0f, 0f);
		private Vector3 _cursorPosition = new Vector3(0f, 0f, 0f);

		private Vector3 _positionVel = Vector3.zero;

		/// <summary>
		/// The last local values sent; a send happens only when at least one of them differs.
		/// </summary>
		private Vector3 _lastPositionSent = Vector3.zero;
		private Vector3 _lastRotationSent = Vector3.zero;
		private float _lastDistanceSent = 0f;

		public PointerNetworkBehaviour PointerNetworkBehaviour => _pointerNetworkBehaviour;

		public bool IsHosting { get; set; }

		public void SetTransform(Vector3 position, Vector3 rotation, float length)
		{
			_position = position;
			_rotation = Quaternion.Euler(rotation);
			_length = length;
		}

		public virtual void SetLaserVisualState(LaserVisualState laserVisualState)
		{
			// Only the owning, hosting client writes the networked value. Every client then shows
			// either the full beam or the two partial-laser objects, and any other state hides all
			// three.
			if(_pointerNetworkBehaviour != null && IsHosting && _pointerNetworkBehaviour.IsOwner)
				_pointerNetworkBehaviour.CurrentLaserVisualState.Value = laserVisualState;
			
			pointer.gameObject.SetActive(laserVisualState == LaserVisualState.FullLaser);
			pointerStart.SetActive(laserVisualState == LaserVisualState.PartialLaser);
			pointerEnd.SetActive(laserVisualState == LaserVisualState.PartialLaser);
		}

		private void OnLaserVisualStateChanged(LaserVisualState previousLaserVisualState, LaserVisualState currentLaserVisualState)
		{
			SetLaserVisualState(currentLaserVisualState);
		}
		
		protected abstract bool GetPointerData(out Vector3 origin, out Vector3 orientation, out float length);

		protected virtual bool CanUpdatePointer => IsHosting;
		
		protected virtual void Start()
		{
			// Ensure that the laser is set to the latest received value
			SetLaserVisualState(_pointerNetworkBehaviour.CurrentLaserVisualState.Value);
			// Subscribing after applying the current value keeps late joiners in step; OnDestroy
			// removes the handler again.
			_pointerNetworkBehaviour.CurrentLaserVisualState.OnValueChanged += OnLaserVisualStateChanged;
		}

		private void OnDestroy()
		{
			_pointerNetworkBehaviour.CurrentLaserVisualState.OnValueChanged -= OnLaserVisualStateChanged;
		}

		private void Update()
		{
			if (!NetworkClientMain.Instance.IsConnected)
			{
				// Once disconnected, the component disables itself and stops updating until
				// something re-enables it.
				enabled = false;
				return;
			}
			if(CanUpdatePointer)
			{
				if(--_updateFrame == 0)
				{
					_updateFrame = UPDATE_FRAMES;

					// The host hides its own networked visuals.
					if (visuals.activeSelf)
						visuals.SetActive(false);

					if(GetPointerData(out Vector3 origin, out Vector3 orientation, out float length))
					{
						// Setting the world pose and then reading back the local pose converts the
						// ray into the space of _networkTransform's parent, and that local pose is
						// what gets sent.
						_networkTransform.position = origin;
						_networkTransform.eulerAngles = orientation;
						Vector3 localPos = _networkTransform.localPosition;
						Vector3 localRot = _networkTransform.localEulerAngles;
						
						if(localPos != _lastPositionSent || localRot != _lastRotationSent || length != _lastDistanceSent)
						{
							_lastPositionSent = localPos;
							_lastRotationSent = localRot;
							_lastDistanceSent = length;
							_pointerNetworkBehaviour.SetClientTransformServerRpc(localPos, localRot, length);
						}
					}
				}
			}
			else
			{
				if (!visuals.activeSelf)
					visuals.SetActive(true);
				
				// SmoothDamp takes roughly 0.1 s to close in on the target position. The rotation
				// Lerp covers a fraction of deltaTime*20 of the gap each frame, about a third at
				// 60 fps.
				_networkTransform.SetLocalPositionAndRotation(
					Vector3.SmoothDamp(_networkTransform.localPosition, _position, ref _positionVel, 0.1f),
					Quaternion.Lerp(_networkTransform.localRotation, _rotation, Time.deltaTime * 20f));

				// Only update pointer size if we are not using partial laser visual (pair of disks), otherwise the disks would also be enlarged as their are child of this object.
				if (_pointerNetworkBehaviour.CurrentLaserVisualState.Value == LaserVisualState.FullLaser)
				{
					// The beam is scaled along z to the length and centred at half of it, so it
					// spans from the origin to the end: a length of 2 gives scale z 2 at position
					// z 1.
					_pointerScale.z = _length;
					_pointerPosition.z = _length / 2f;
					pointer.localScale = _pointerScale;
					pointer.localPosition = _pointerPosition;
				}

				// The cursor sits at the end of the ray for every visual state.
				_cursorPosition.z = _length;
				cursor.localPosition = _cursorPosition;
			}
		}
	}
}
