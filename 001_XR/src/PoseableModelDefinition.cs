/*
 * Asset holding the display name, posed model prefab and thumbnail of one poseable model.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PoseableModelDefinition", menuName = "Lumenfield/Poseable Model Definition")]
public class PoseableModelDefinition : ScriptableObject
{
    public string Name;
    public GameObject PosedModelPrefab;
    public Sprite Thumbnail;
}
