/*
 * Cross-fades an on graphic and an off graphic over half a second, ignoring time scale, whenever
 * the sibling Toggle changes, and snaps both to the current state in Awake and OnEnable.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleImageBehaviour : MonoBehaviour
{
    [SerializeField]
    private Graphic offImage;    
    [SerializeField]
    private Graphic onImage;

    private Toggle _toggle;

    private void ToggleChanged(bool isOn)
    {
        onImage.CrossFadeAlpha(isOn ? 1 : 0, 0.5f, true);
        offImage.CrossFadeAlpha(isOn ? 0 : 1, 0.5f, true);
    }

    #region Standard Method Overrides

    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
        _toggle.onValueChanged.AddListener(ToggleChanged);

        // Set state to current toggle setting instantly
        onImage.CrossFadeAlpha(_toggle.isOn ? 1  : 0, 0f, true);
        offImage.CrossFadeAlpha(_toggle.isOn ? 0 : 1, 0f, true);

    }

    private void OnDestroy()
    {
        if (_toggle != null)
        {
            _toggle.onValueChanged.RemoveListener(ToggleChanged);
        }
    }

    /// <summary>
    /// A zero duration snaps the graphics so a re-enabled object shows no stale fade; Awake has
    /// already set _toggle by this point.
    /// </summary>
    private void OnEnable()
    {
        onImage.CrossFadeAlpha(_toggle.isOn ? 1 : 0, 0f, true);
        offImage.CrossFadeAlpha(_toggle.isOn ? 0 : 1, 0f, true);
    }

    #endregion //Standard Method Overrides
}
