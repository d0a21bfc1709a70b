/*
 * Acts as one clickable tab. Awake binds it to the first ITabbedPanel on the assigned object and
 * gives that panel a back-reference to this tab. Selecting the tab goes through the parent
 * TabbedPanelManager, which then calls TabSelected on every tab so each one recolours itself.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ButtonBehaviour))]
public class PanelTab : MonoBehaviour
{
    [Tooltip("This must contain a script that implements the interface ISideBarPanel")]
    [SerializeField]
    private GameObject _iSideBarPanelObject;

    [SerializeField]
    private Image _bgImage;
    [SerializeField]
    private Color _selectedColor;
    [SerializeField]
    private Color _defaultColor;

    private TabbedPanelManager _sideBarManager;
    private ButtonBehaviour _buttonBehaviour;
    private ITabbedPanel _panelRepresented;
    public ITabbedPanel PanelRepresented
    {
        get { return _panelRepresented; }
    }
    public bool IsVisible
    {
        get { return gameObject.activeSelf; }
    }

    public bool IsEnabled
    {
        get { return _buttonBehaviour.interactable; }
    }

    public void SelectTab()
    {
        _sideBarManager.TabSelected(this, _panelRepresented);
    }

    public void SetTabEnabled(bool enabled)
    {
        _buttonBehaviour.interactable = enabled;
    }

    public void TabSelected(PanelTab tab)
    {
        _bgImage.color = this.Equals(tab) ? _selectedColor : _defaultColor;
    }

    public void SetTabVisible(bool isVisible)
    {
        this.gameObject.SetActive(isVisible);
    }

    void Awake()
    {
        _sideBarManager = GetComponentInParent<TabbedPanelManager>();
        _buttonBehaviour = GetComponent<ButtonBehaviour>();
        // GetComponents returns an empty array when the object has no ITabbedPanel, so [0] throws.
        // This must run in Awake so that the manager's Start can read PanelRepresented.
        _panelRepresented = _iSideBarPanelObject.GetComponents<ITabbedPanel>()[0];
        _panelRepresented.SetRespectiveTab(this);
    }
}
