/*
 * Builds 3D backing plates from a prefab, one behind the full panel rect and one behind the title
 * bar rect if that rect is set. Each plate is scaled to its rect's size. Awake creates and sizes
 * both plates. Afterwards a plate is resized only when its rect's sizeDelta differs from the
 * cached value, which is checked every frame in Update or on demand. All title bar work is skipped
 * when no title rect is assigned.
 */
using UnityEngine;

public class PanelBackingPlateBehaviour : MonoBehaviour
{
    private const float PLATE_RECT_SEPERATION = 0.5f; // Offset to stop backing plate and background image overlapping
    [SerializeField] private GameObject _panelBackingPlatePrefab;
    [Header("Full Panel")]
    [SerializeField] private RectTransform _fullPanelRect;
    [SerializeField] private float _fullPanelPlateDepth = 10.0f;
    [Header("Title Bar")]
    [SerializeField] private RectTransform _titlePanelRect;
    [SerializeField] private float _titlePanelPlateDepth = 5.0f;

    private Vector2 _fullPanelRectSizeDelta;
    private Vector2 _titlePanelRectSizeDelta;

    private GameObject _fullPanelBackingPlate;
    private GameObject _titlePanelBackingPlate;

    public GameObject FullPanelBacking
    {
        get => _fullPanelBackingPlate;
    }

    public GameObject TitlePanelBacking
    {
        get => _titlePanelBackingPlate;
    }

    private void Awake()
    {
        InitialiseBackingPlates();
        UpdateFullPanelBackingPlate();
        UpdateTitlePanelBackingPlate();
    }

    /// <summary>
    /// Only the full plate is refreshed on enable; the title plate waits for the size check in
    /// Update.
    /// </summary>
    private void OnEnable()
    {
        UpdateFullPanelBackingPlate();
    }

    private void Update()
    {
        if (_fullPanelRectSizeDelta != _fullPanelRect.sizeDelta)
        {
            UpdateFullPanelBackingPlate();
        }

        if (_titlePanelRect != null)
        {
            if (_titlePanelRectSizeDelta != _titlePanelRect.sizeDelta)
            {
                UpdateTitlePanelBackingPlate();
            }
        }
    }

    /// <summary>
    /// Runs the same size check as Update, for callers that need the plates resized before the next
    /// frame.
    /// </summary>
    public void ForcePanelBlackingPlateUpdate()
    {
        if (_fullPanelRectSizeDelta != _fullPanelRect.sizeDelta)
        {
            UpdateFullPanelBackingPlate();
        }

        if (_titlePanelRect != null)
        {
            if (_titlePanelRectSizeDelta != _titlePanelRect.sizeDelta)
            {
                UpdateTitlePanelBackingPlate();
            }
        }
    }

    private void InitialiseBackingPlates()
    {
        _fullPanelBackingPlate = Instantiate(_panelBackingPlatePrefab, _fullPanelRect);
        _fullPanelBackingPlate.name = "Full Panel Backing";

        if (_titlePanelRect != null)
        {
            _titlePanelBackingPlate = Instantiate(_panelBackingPlatePrefab, _titlePanelRect);
            _titlePanelBackingPlate.name = "Title Bar Backing";
        }
    }

    private void UpdateFullPanelBackingPlate()
    {
        _fullPanelRectSizeDelta = _fullPanelRect.sizeDelta;
        // The plate's x and y scale copy the rect's size, and z is the depth. For example, a 400
        // by 300 rect with depth 10 gives a scale of (400, 300, 10).
        _fullPanelBackingPlate.transform.localScale = new Vector3(_fullPanelRectSizeDelta.x, _fullPanelRectSizeDelta.y, _fullPanelPlateDepth);
        // The plate is offset along z by half its depth plus the separation. With depth 10 its
        // centre sits at z = 5.5.
        _fullPanelBackingPlate.transform.localPosition = new Vector3(0, 0, (_fullPanelPlateDepth / 2) + PLATE_RECT_SEPERATION);
    }

    private void UpdateTitlePanelBackingPlate()
    {
        if (_titlePanelRect == null)
        {
            return;
        }

        _titlePanelRectSizeDelta = _titlePanelRect.sizeDelta;
        _titlePanelBackingPlate.transform.localScale = new Vector3(_titlePanelRectSizeDelta.x, _titlePanelRectSizeDelta.y, _titlePanelPlateDepth);
        _titlePanelBackingPlate.transform.localPosition = new Vector3(0, 0, (_titlePanelPlateDepth / 2) + PLATE_RECT_SEPERATION);
        // The title rect is moved forward by its plate depth, to z = -5 with the default of 5, so
        // the title is drawn in front of its plate.
        _titlePanelRect.localPosition = new Vector3(0.0f, 0.0f, -_titlePanelPlateDepth);
    }
}
