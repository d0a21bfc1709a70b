/*
 * Declares two contracts: a model picker that raises selection and exit events, and a player
 * source that gives a position and a Y rotation.
 */
using System;
using UnityEngine;
using XR.External;

public interface IModelSelection
{
    event Action<CADFile, Experience, bool, Action<Transform>> ModelSelected;
    event Action ExitScene;
    void Show();
    void SelectedModelLoaded(CADFile loadedFile);
    void EnableMenu();
}

public interface IPlayerManager
{
    Vector3 GetPosition(PlayerPositioningType positioningType);
    float GetYRotation();
}
