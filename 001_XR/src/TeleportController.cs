/*
 * Holds the scene's teleport areas, gives each one the teleport material and a TeleportationArea
 * component, and shows or hides them to match the teleport mode. Awake registers the instance and,
 * only under OpenXR, subscribes to NavigationBehaviour's mode change and applies the current mode
 * at once; SetTeleportAreas applies the same mode to newly added areas.
 */
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using XR.General;

/// <summary>
/// Controls the teleport interaction manager, and stores all scene teleport areas
/// </summary>
public class TeleportController : MonoBehaviour, SceneAssets.ITeleportController
{
    [SerializeField]
    private Material teleportAreaMaterial = default;    // The material that the teleport areas on the ground are set to

    /// <summary>
    /// Areas build up across SetTeleportAreas calls until Clear, which empties the list but neither
    /// hides nor destroys the objects.
    /// </summary>
    private readonly List<GameObject> _teleportObjects = new List<GameObject>();
    public static TeleportController Instance { get; private set; }

    #region ITeleportController
    public void Clear()
    {
        _teleportObjects.Clear();
    }

    public void SetTeleportAreas(GameObject[] areas)
    {
        _teleportObjects.AddRange(areas);

        foreach (var area in areas)
        {
            area.GetComponent<MeshRenderer>().material = teleportAreaMaterial;
            area.AddComponent<TeleportationArea>();
        }

        // Newly added areas take the current mode at once instead of waiting for the next mode
        // change.
        TeleportModeChangedHandler(NavigationBehaviour.Instance.IsTeleportActive);
    }

    public void SetTeleportPoints(GameObject[] points)
    {
        foreach (var point in points)
        {
            // Teleport points are only deactivated; they are not stored.
            point.SetActive(false);
        }
    }
    #endregion // ITeleportController

    #region Private Methods
    private void TeleportModeChangedHandler(bool isActive)
    {
        if (NavigationManager.Instance != null)
        {
            NavigationManager.Instance.UpdateNavigation(isActive);
        }

        foreach (var tpArea in _teleportObjects)
        {
            // Areas destroyed since they were added compare equal to null in Unity and are
            // skipped.
            if (tpArea != null)
            {
                tpArea.SetActive(isActive);
            }
        }
    }

    private void PrepareTeleportActions()
    {
        NavigationBehaviour.Instance.TeleportModeChange += TeleportModeChangedHandler;

        TeleportModeChangedHandler(NavigationBehaviour.Instance.IsTeleportActive);
    }
    #endregion // Private Methods

    #region Monobehaviours
    void Awake()
    {
        Instance = this;

        // Under any other SDK, Instance is still set but the handler is never subscribed.
        if (IRManager.Instance.CurrentVRSDK != VRSDK.OpenXR)
        {
            Debug.LogError("Teleport Controller running when not using OpenXR as VR SDK, returning");
            return;
        }

        PrepareTeleportActions();
    }

    private void OnDestroy()
    {
        NavigationBehaviour.Instance.TeleportModeChange -= TeleportModeChangedHandler;
        // Hides every remaining area and passes false to NavigationManager when this controller is
        // destroyed.
        TeleportModeChangedHandler(false);
    }

    #endregion // Monobehaviours
}
