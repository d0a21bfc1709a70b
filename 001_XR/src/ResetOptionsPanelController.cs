/*
 * Lets the user pick which part of a component's transform ResetComponentManager resets. Each
 * setter writes the mode to the manager, copies the matching icon into the selected image, and
 * then re-syncs the toggles from the manager's mode.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A script used to handle the controls of the panel which activates the <see cref="ResetComponentManager"/>.
/// </summary>
public class ResetOptionsPanelController : MonoBehaviour
{
    [SerializeField] private Toggle _rotationToggle;
    [SerializeField] private Toggle _positionToggle;
    [SerializeField] private Toggle _bothToggle;
    [SerializeField] private Image _rotationImage;
    [SerializeField] private Image _positionImage;
    [SerializeField] private Image _bothImage;
    [SerializeField] private Image _selectedImage;

    private ResetComponentManager _manager;

    /// <summary>
    /// The manager's Instance is assigned only in its Initialise, so that must run before this
    /// Start or _manager stays null.
    /// </summary>
    private void Start()
    {
        _manager = ResetComponentManager.Instance;
        UpdateToggles();
    }

    public void SetResetOrientation()
    {
        _manager.SetMode(ResetComponentMode.ResetOrientation);
        _selectedImage.sprite = _rotationImage.sprite;
        UpdateToggles();
    }

    public void SetResetPosition()
    {
        _manager.SetMode(ResetComponentMode.ResetPosition);
        _selectedImage.sprite = _positionImage.sprite;
        UpdateToggles();
    }

    public void SetResetBoth()
    {
        _manager.SetMode(ResetComponentMode.ResetOrientationAndPosition);
        _selectedImage.sprite = _bothImage.sprite;
        UpdateToggles();
    }

    /// <summary>
    /// Exactly one toggle ends up on, since the mode has one value; without-notify keeps the
    /// toggles from raising change events while syncing.
    /// </summary>
    private void UpdateToggles()
    {
        ResetComponentMode mode = _manager.Mode;
        _rotationToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetOrientation);
        _positionToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetPosition);
        _bothToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetOrientationAndPosition);
    }
}
