/*
 * Moves and turns the VR player by shifting a root transform relative to the tracked head camera.
 * The head, not the root, lands on the target, and turns pivot on the head. The fading overloads
 * fade to black, teleport in the fade callback, summon the menu, then fade back in. A flag gates
 * every teleport and raises an event when it changes.
 */
using System;
using UnityEngine;
using Solrelia.OpenXR;

public class IRPlayerManager : MonoBehaviour, IPlayerManager
{
    [Header("Serialized for Debug DO NOT ASSIGN")]
    [SerializeField] private Transform _headTransform;
    [SerializeField] private Transform _playerRootTransform;

    [Header("Teleportation")]
    [SerializeField] private TeleportationManager _teleportationManager;

    private IRManager _irManager;

    private const float FLOOR_HEIGHT = 0f;

    #region Player Manager properties

    public static IRPlayerManager Instance { get; private set; }
    public Transform HeadTransform => _headTransform;

    public Action<bool> TeleportIsAllowedStateChanged;

    bool _teleportIsAllowed = true;
    public bool TeleportIsAllowed
    {
        get => _teleportIsAllowed;
        set
        {
            // The event fires only on an actual change, so setting the same value twice raises
            // nothing.
            if (value != _teleportIsAllowed)
            {
                _teleportIsAllowed = value;
                TeleportIsAllowedStateChanged?.Invoke(_teleportIsAllowed);
            }
        }
    }

	#endregion



	/// <summary>
	/// Instance is set here, so callers reading it before this Start runs get its earlier value.
	/// The head and root come from other singletons, which must already be set up.
	/// </summary>
	void Start()
    {
        Instance = this;
        _irManager = IRManager.Instance;
        _headTransform = GazeManager.Instance.PlayerCamera.transform;
        _playerRootTransform = _irManager.CurrentVRPlayer.transform;
    }

    public Vector3 GetPosition(PlayerPositioningType positioningType = PlayerPositioningType.HeadPosition)
    {
        if(positioningType == PlayerPositioningType.FeetPosition)
        {
            // The feet position keeps the head's horizontal spot but takes the root's height.
            return new Vector3(_headTransform.position.x, _playerRootTransform.position.y, _headTransform.position.z);
        }

        return _headTransform.position;
	}

    public float GetYRotation()
    {
        return _headTransform.eulerAngles.y;
	}

    public void SetRotation(float viewAngle)
    {
        // Example: a head yaw of 30 and a viewAngle of 90 give a 60 degree turn. Pivoting on the
        // head leaves the head's position unchanged.
        float deltaAngle = viewAngle - _headTransform.eulerAngles.y;
        _playerRootTransform.RotateAround(_headTransform.position, Vector3.up, deltaAngle);
    }

    public void TeleportToPointWithFade(Vector3 worldPos, Quaternion rotation, PlayerPositioningType teleportType, float totalFadeTime)
    {
        if (!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }
        // The fade to black takes 0.2 s, and the fade back takes half of totalFadeTime.
        // TeleportToPoint checks the flag again, so if it turned false during the fade, the player
        // stays put but the menu and fade-in still run.
        CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f, () => FinishAsyncTeleportToPoint(worldPos, rotation, teleportType, totalFadeTime));
    }

    public void TeleportToPointWithFade(Vector3 worldPos, PlayerPositioningType teleportType, float totalFadeTime)
    {
        if (!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }
        CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f, () => FinishAsyncTeleportToPoint(worldPos, teleportType, totalFadeTime));
    }

    private void FinishAsyncTeleportToPoint(Vector3 worldPos, Quaternion rotation, PlayerPositioningType teleportType, float totalFadeTime)
	{
        TeleportToPoint(worldPos, rotation, teleportType);
        InteractionMenuManager.Instance.SummonMenuInFrontOfUser();
        Color newColor = new Color(0, 0, 0, 0);
        CameraFadeManager.Instance.FadeToColorOverTime(newColor, totalFadeTime / 2, null);
    }

    private void FinishAsyncTeleportToPoint(Vector3 worldPos, PlayerPositioningType teleportType, float totalFadeTime)
    {
        TeleportToPoint(worldPos, teleportType);
        InteractionMenuManager.Instance.SummonMenuInFrontOfUser();
        Color newColor = new Color(0, 0, 0, 0);
        CameraFadeManager.Instance.FadeToColorOverTime(newColor, totalFadeTime / 2, null);
    }

    public void TeleportToPoint(Vector3 worldPos, Quaternion rotation, PlayerPositioningType positioningType)
	{
        if (!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }
        // The move comes first and the turn then pivots on the head, so the head stays on worldPos
        // while the yaw is set.
        TeleportToPoint(worldPos, positioningType);
        SetRotation(rotation.eulerAngles.y);
	}

    public void TeleportToPoint(Vector3 worldPos, PlayerPositioningType positioningType)
    {
        if (!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }
        // Example: a root at (0,0,0), a head at (1,1.6,2) and worldPos (5,0,5) give a root at
        // (4,-1.6,3), which puts the head on worldPos. In feet mode the root's y becomes 0, so the
        // head sits at (5,1.6,5).
        Vector3 originalOffset = _playerRootTransform.position - _headTransform.position;
        Vector3 targetPosition = worldPos + originalOffset;
        if (positioningType == PlayerPositioningType.FeetPosition)
        {
            targetPosition.y = worldPos.y;
        }
        _playerRootTransform.position = targetPosition;
    }

    public void ReturnToFloor()
	{
        // Keeps the current horizontal spot and moves the root's height to FLOOR_HEIGHT. Like any
        // teleport, it is skipped while the flag is false.
        Vector3 currPos = GetPosition(PlayerPositioningType.FeetPosition);
        TeleportToPoint(new Vector3(currPos.x, FLOOR_HEIGHT, currPos.z), PlayerPositioningType.FeetPosition);
    }

}
