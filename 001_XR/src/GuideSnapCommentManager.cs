/*
 * Drives a panel where the user writes a comment for a snap event and hands it to the GuidesGhost
 * assigned through CurrentGhost. Show opens the panel pre-filled with the given text. Confirm
 * copies the displayed text to the ghost. Cancel clears the ghost's comment and both text fields.
 * Both buttons then hide the panel. Awake registers the static Instance and hides both the comment
 * panel and the snap event panel.
 */
using Tallafen.Guides;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// This class adds extra comment functionality for a snap event
/// </summary>
public class GuideSnapCommentManager : MonoBehaviour
{
    public static GuideSnapCommentManager Instance;
    [SerializeField] GameObject _panelObject;
    [SerializeField] TMP_Text _snapCommentText;
    [SerializeField] TMP_InputField _snapCommentInputField;
    [SerializeField] XR.General.ErrorPanelViewModel _snapEventPanel;
    GuidesGhost _currentGhost;

    public GameObject SnapCommentPanel => _panelObject;
    public TMP_Text SnapCommentText => _snapCommentText;
    /// <summary>
    /// Write-only, and it must be set before either button is pressed, because both call into the
    /// ghost.
    /// </summary>
    public GuidesGhost CurrentGhost { set => _currentGhost = value; }
    public XR.General.ErrorPanelViewModel SnapEventPanel => _snapEventPanel;


    public void OnConfirmButtonPressed()
    {
        _currentGhost.SetSnapCommentText(_snapCommentText.text);
        _panelObject.SetActive(false);
    }
    public void OnCancelButtonPressed()
    {
        _currentGhost.SetSnapCommentText("");
        _snapCommentInputField.text = _snapCommentText.text = "";
        _panelObject.SetActive(false);
    }

    public void Show(string currentCommentText)
    {
        _panelObject.SetActive(true);
        _snapCommentInputField.text = currentCommentText;
        _snapCommentText.text = currentCommentText;
        // In VR the panel is placed one unit along the main camera's forward direction, so it
        // opens in front of the viewer.
        if (PlatformHandler.IsVR)
        {
            _panelObject.transform.position = Camera.main.transform.position + Camera.main.transform.forward;
        }
    }

    public void Hide()
    {
        _panelObject.SetActive(false);
    }
    void Awake()
    {
        Instance = this;
        _panelObject.SetActive(false);
        SnapEventPanel.gameObject.SetActive(false);
    }
}
