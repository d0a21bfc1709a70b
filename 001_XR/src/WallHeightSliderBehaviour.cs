/*
 * Copies the slider value into the manager's default height for walls drawn later and shows it in
 * metres on a label.
 */
using TMPro;
using UnityEngine;

public class WallHeightSliderBehaviour : MonoBehaviour
{
    [SerializeField] private TMP_Text _wallHeightText;

    private DynamicWallManager _wallManager;

    private void Start()
    {
        _wallManager = DynamicWallManager.Instance;
    }

    public void OnHeightSliderValueChanged(float height)
    {
        _wallManager.WallHeight = height;
        _wallHeightText.text = $"Wall Height: {height}m";
    }
}
