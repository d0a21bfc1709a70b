using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.External;

/// <summary>
/// Finds the world scenes (scene bundles with the .tsScene extension, each with an optional
/// thumbnail and .tsSceneData metadata file) in the folders world scenes are looked up in, hands
/// them out, and remembers the one last loaded.
/// </summary>
public class WorldSceneManager
{
    /// <summary>
    /// An environment variable that may name one more folder to look in.
    /// </summary>
    public const string WORLD_SCENES_ENVIRONMENT_VARIABLE = "XR_WORLD_SCENES";
    private const string WORLD_SCENES_FOLDER_NAME = "WorldScenes";
    private const string PPREFKEY_LAST_WORLD_SCENE = "LastWorldScene";

    private static WorldSceneManager _instance;

    private readonly List<WorldSceneDefinition> _worldScenes = new List<WorldSceneDefinition>();

    /// <summary>
    /// Raised when a world scene has been added to or removed from the list.
    /// </summary>
    public event Action AvailableWorldScenesChanged;

    /// <summary>
    /// Created, and the folders searched, on first use.
    /// </summary>
    public static WorldSceneManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new WorldSceneManager();
            }

            return _instance;
        }
    }

    public List<WorldSceneDefinition> WorldScenes => _worldScenes;

    public int Count => _worldScenes.Count;

    private WorldSceneManager()
    {
        FindWorldScenes();
    }

    /// <summary>
    /// The world scene saved by SaveLastLoadedWorldScene, or null when none is saved or it is no
    /// longer available.
    /// </summary>
    public WorldSceneDefinition GetLastLoadedWorldScene()
    {
        string lastScenePath = PlayerPrefs.GetString(PPREFKEY_LAST_WORLD_SCENE, string.Empty);
        if (string.IsNullOrEmpty(lastScenePath))
        {
            return null;
        }

        return _worldScenes.Find(scene => string.Equals(scene.SceneFilePath, lastScenePath, StringComparison.OrdinalIgnoreCase));
    }

    public void SaveLastLoadedWorldScene(WorldSceneDefinition worldScene)
    {
        if (worldScene == null)
        {
            ClearLastLoadedWorldScene();
            return;
        }

        PlayerPrefs.SetString(PPREFKEY_LAST_WORLD_SCENE, worldScene.SceneFilePath);
    }

    public void ClearLastLoadedWorldScene()
    {
        PlayerPrefs.DeleteKey(PPREFKEY_LAST_WORLD_SCENE);
    }

    /// <summary>
    /// Drops a scene that failed to load, so it is not offered or loaded again on this run.
    /// </summary>
    public void ReportWorldSceneBroken(WorldSceneDefinition brokenWorldScene)
    {
        if (brokenWorldScene == null || !_worldScenes.Remove(brokenWorldScene))
        {
            return;
        }

        Debug.LogWarning("[WorldScenes] Removed broken world scene " + brokenWorldScene.SceneFilePath);
        if (GetLastLoadedWorldScene() == null)
        {
            ClearLastLoadedWorldScene();
        }

        AvailableWorldScenesChanged?.Invoke();
    }

    private void FindWorldScenes()
    {
        _worldScenes.Clear();

        AddWorldScenesIn(Path.Combine(AppContext.BaseDirectory, WORLD_SCENES_FOLDER_NAME), WorldSceneFileLocation.BuildAdjacent);
        AddWorldScenesIn(Environment.GetEnvironmentVariable(WORLD_SCENES_ENVIRONMENT_VARIABLE), WorldSceneFileLocation.EnvVar);
        AddWorldScenesIn(Path.Combine(Application.persistentDataPath, WORLD_SCENES_FOLDER_NAME), WorldSceneFileLocation.PlatformSpecific);
        AddWorldScenesIn(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, WORLD_SCENES_FOLDER_NAME), WorldSceneFileLocation.XRCommon);
    }

    /// <summary>
    /// A scene already found under the same name in an earlier folder is not added twice.
    /// </summary>
    private void AddWorldScenesIn(string folder, WorldSceneFileLocation location)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        string[] sceneFiles;
        try
        {
            sceneFiles = Directory.GetFiles(folder, "*" + WorldSceneDefinition.WORLD_SCENE_FILE_EXTENSION);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WorldScenes] Could not search " + folder + ": " + e.Message);
            return;
        }

        Array.Sort(sceneFiles, StringComparer.OrdinalIgnoreCase);
        foreach (string sceneFile in sceneFiles)
        {
            try
            {
                var worldScene = new WorldSceneDefinition(folder, Path.GetFileName(sceneFile), location);
                if (_worldScenes.Exists(scene => string.Equals(scene.Name, worldScene.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                worldScene.FindLinkedThumbnail();
                worldScene.GetLinkedMetaData();
                _worldScenes.Add(worldScene);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WorldScenes] Skipping " + sceneFile + ": " + e.Message);
            }
        }
    }
}
