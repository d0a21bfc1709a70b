/*
 * Keeps a panel header's BoxCollider matched to its RectTransform size when the panel is
 * resizeable. A coroutine, started in Start and again on each later enable, waits for the end of
 * each frame and compares sizeDelta with its last value. On a change it recomputes the collider's
 * center and size and can rebuild the CurvedUI raycaster's collider.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PanelHeader : MonoBehaviour
{
    [SerializeField]
    private Transform _panelRoot;
    [SerializeField]
    private bool _resizeable;
    private BoxCollider _interactionZone;
    private RectTransform _thisRect;
    [SerializeField]
    private int _bboxOffsetY;
    [SerializeField]
    private int _extraButtonSpace;
    [SerializeField]
    private int _colliderXOvverride;
    Vector2 _previousSizeDelta = Vector2.zero;
    bool _started;
    [SerializeField]
    private CurvedUI.CurvedUIRaycaster _curvedUIRaycaster;
    [SerializeField]
    private bool _forceUpdateCanvas;

    public Transform PanelRoot { get => _panelRoot; }

    private void Start()
    {
        _interactionZone = GetComponent<BoxCollider>();
        _thisRect = GetComponent<RectTransform>();
        _started = true;
        StartCoroutine(ResizeUpdateMethod());
    }

    private void OnEnable()
    {
        // OnEnable runs before Start on the first enable. The flag keeps that first call from
        // starting a second loop and from using _thisRect before Start fetches it.
        if (!_started)
            return;

        StartCoroutine(ResizeUpdateMethod());
    }

    private IEnumerator ResizeUpdateMethod()
    {
        // Unity stops coroutines when the object is deactivated, which is why OnEnable restarts
        // this loop.
        while (gameObject.activeSelf)
        {
            if (_resizeable)
            {
                yield return new WaitForEndOfFrame();
                // A collider is added if none was found in Start.
                if (_interactionZone == null)
                {
                    _interactionZone = gameObject.AddComponent<BoxCollider>();
                }
                Vector2 deltaSize = _thisRect.sizeDelta;
                if (_previousSizeDelta != deltaSize)
                {
                    // Example: with sizeDelta (400, 50) and _extraButtonSpace 20, the size becomes
                    // (260, 50, 1). The center x is −60 minus _colliderXOvverride.
                    _interactionZone.center = new Vector3(-60 - _colliderXOvverride, _bboxOffsetY, -2);
                    _interactionZone.size = new Vector3(deltaSize.x - (120 + _extraButtonSpace), deltaSize.y, 1);
                    _previousSizeDelta = deltaSize;
                    
                    if (_forceUpdateCanvas)
                    {
                        if (_curvedUIRaycaster != null)
                        {
                            _curvedUIRaycaster.RebuildCollider();
                        }
                    }
                }
            }
            yield return null;
        }

    }
}
