/*
 * Fades CanvasGroups and toggles GameObjects according to how close the player is to this object's
 * sphere collider. Trigger callbacks, plus a check in Start, decide which PlayerCollider is
 * tracked. Update measures its distance each frame and turns it into an alpha that is fully
 * transparent inside the threshold and opaque at or beyond the radius.
 */
using XR.Player;
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Fades away object based on distance between player and collide element.
/// Attach to an object with a collider. Whilst the player is within its radius, it will fade objects
/// in/out based on how near/far the player is from the origin.
/// </summary>
[RequireComponent(typeof(SphereCollider))]
public class ProximityFadeEffect : MonoBehaviour
{
    [SerializeField]
    private List<CanvasGroup> _canvasGroupsToManage;

    [SerializeField]
    private List<GameObject> _gameObjectsToManage;

    private SphereCollider _sphereCollider;

    [SerializeField]
    private float _enableThreshold = 0.25f;

    private float _distanceToUser = float.MaxValue;

    private bool _playerInTrackedRange;

    private PlayerCollider _playerCollider;

    public Action<bool> OnColliderActiveStateChanged;

    private void Start()
    {
        if(_sphereCollider == null)
        {
            _sphereCollider = GetComponentInChildren<SphereCollider>();
        }

        // Covers a player who is already inside at Start; the comparison uses the collider's
        // radius without the transform's scale.
        if (Vector3.Distance(PlayerCollider.Instance.transform.position, transform.position) < _sphereCollider.radius)
        {
            _playerCollider = PlayerCollider.Instance;
            _playerInTrackedRange = true;
        }
    }

    private void Update()
    {
        if (_playerInTrackedRange && _playerCollider != null)
        {
            _distanceToUser = Vector3.Distance(_playerCollider.transform.position, transform.position);
        }
        else
        {
            // With no tracked player the distance is float.MaxValue, which maps to full opacity.
            _distanceToUser = float.MaxValue;
        }

        SetObjectAlpha(GetAlphaFromUserDistance());
    }

    public void OnTriggerEnter(Collider other)
    {
        PlayerCollider playerCollider = other.transform.gameObject.GetComponent<PlayerCollider>();
        if(playerCollider != null)
        {
            _playerCollider = playerCollider;
            _playerInTrackedRange = true;
        }
    }

    public void OnTriggerExit(Collider other)
    {
        if (_playerCollider != null && other.gameObject == _playerCollider.gameObject)
        {
            _playerCollider = null;
            _playerInTrackedRange = false;
            // Restores full opacity at once rather than waiting for the next Update.
            SetObjectAlpha(1f);
        }
    }

    private void SetObjectAlpha(float alpha)
    {
        foreach (var canvasGroup in _canvasGroupsToManage)
        {
            canvasGroup.alpha = alpha;
        }

        foreach (var gameObject in _gameObjectsToManage)
        {
            // Objects are hidden only at alpha 0, which happens when the player is closer than the
            // threshold or exactly on it.
            gameObject.SetActive((alpha > 0));
        }
    }

    private float GetAlphaFromUserDistance()
    {
        if(_sphereCollider == null)
        {
            _sphereCollider = GetComponent<SphereCollider>();
        }

        if (_distanceToUser < _enableThreshold)
        {
            return 0;
        }

        if (_distanceToUser > _sphereCollider.radius)
        {
            return 1;
        }

        // Example: with radius 1 and threshold 0.25, a player at 0.625 gives 0.375 / 0.75 = 0.5.
        return (_distanceToUser - _enableThreshold) / (_sphereCollider.radius - _enableThreshold);
    }
}
