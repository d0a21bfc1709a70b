using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One choice in the scene selection panel (a world scene, a colour scheme or a sky): shows its
/// name and a thumbnail or colour swatch, marks itself while it is the current choice, and calls
/// back when pressed (OnButtonPressed, wired to the button).
/// </summary>
public class SceneSelectionButton : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _nameText = null;

    [SerializeField]
    private Image _thumbnailImage = null;

    [SerializeField]
    private Image _primarySwatch = null;

    [SerializeField]
    private Image _secondarySwatch = null;

    [SerializeField]
    private GameObject _selectedIndicator = null;

    private Action _onPressed;

    /// <summary>
    /// The world scene, colour scheme or sky this button stands for.
    /// </summary>
    public object LinkedItem { get; private set; }

    public bool IsSelected { get; private set; }

    public void SetWorldScene(XR.External.WorldSceneDefinition worldScene, Action onPressed)
    {
        Link(worldScene, worldScene.GetDisplayName(), onPressed);
        SetThumbnail(worldScene.ImageSprite);
        SetSwatches(null, null);
    }

    public void SetSceneColours(XR.External.SceneColoursDefinition colours, Action onPressed)
    {
        Link(colours, colours.Name, onPressed);
        SetThumbnail(null);
        SetSwatches(colours.BaseColor, colours.GridColor);
    }

    public void SetSkybox(SceneSkyboxDefinition skybox, Action onPressed)
    {
        Link(skybox, skybox.Name, onPressed);
        SetThumbnail(null);
        Color? skyColour = skybox.SkyboxMaterial != null ? skybox.SkyboxMaterial.GetColor("_SkyTint") : (Color?)null;
        Color? groundColour = skybox.SkyboxMaterial != null ? skybox.SkyboxMaterial.GetColor("_GroundColor") : (Color?)null;
        SetSwatches(skyColour, groundColour);
    }

    public void SetSelected(bool isSelected)
    {
        IsSelected = isSelected;
        if (_selectedIndicator != null)
        {
            _selectedIndicator.SetActive(isSelected);
        }
    }

    public void OnButtonPressed()
    {
        _onPressed?.Invoke();
    }

    private void Link(object item, string displayName, Action onPressed)
    {
        LinkedItem = item;
        _onPressed = onPressed;
        gameObject.name = displayName;
        if (_nameText != null)
        {
            _nameText.text = displayName;
        }
        SetSelected(false);
    }

    private void SetThumbnail(Sprite sprite)
    {
        if (_thumbnailImage != null)
        {
            _thumbnailImage.sprite = sprite;
            _thumbnailImage.gameObject.SetActive(sprite != null);
        }
    }

    private void SetSwatches(Color? primary, Color? secondary)
    {
        SetSwatch(_primarySwatch, primary);
        SetSwatch(_secondarySwatch, secondary);
    }

    private static void SetSwatch(Image swatch, Color? colour)
    {
        if (swatch == null)
        {
            return;
        }

        swatch.gameObject.SetActive(colour.HasValue);
        if (colour.HasValue)
        {
            swatch.color = colour.Value;
        }
    }
}
