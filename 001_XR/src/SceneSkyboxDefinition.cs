using UnityEngine;

/// <summary>
/// A sky shown around the grid room: its name and the skybox material set on the render settings.
/// </summary>
[System.Serializable]
public class SceneSkyboxDefinition
{
    public string Name;

    public Material SkyboxMaterial;

    public SceneSkyboxDefinition(string name, Material skyboxMaterial)
    {
        Name = name;
        SkyboxMaterial = skyboxMaterial;
    }
}
