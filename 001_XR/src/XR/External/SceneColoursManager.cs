/*
 * Keeps one shared list of colour schemes for the grid room and one of sky materials. Initialise
 * must run before the lists hold anything: it rebuilds the schemes, built-in ones first and then
 * custom ones from the FileCacheManager, and makes the sky materials on its first call only.
 * SaveCustomSceneColoursToCache writes back only the schemes marked custom, so the flag set while
 * loading decides what is saved. Both methods skip the cache when no FileCacheManager is
 * registered in Managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XR.General;

namespace XR.External
{
    /// <summary>
    /// Holds the colour schemes and skies offered for the grid room: the built-in ones plus the
    /// user's custom colour schemes kept in the file cache.
    /// </summary>
    public class SceneColoursManager
    {
        private const string SKYBOX_SHADER_NAME = "Skybox/Procedural";

        /// <summary>
        /// Created once with the class; the private constructor keeps it the only instance.
        /// </summary>
        public static SceneColoursManager Instance { get; } = new SceneColoursManager();

        private readonly List<SceneColoursDefinition> _colours = new List<SceneColoursDefinition>();
        private readonly List<SceneSkyboxDefinition> _skyboxes = new List<SceneSkyboxDefinition>();

        /// <summary>
        /// Raised when the list of colour schemes has been rebuilt.
        /// </summary>
        public event Action AvailableSceneColoursChanged;
        public event Action<SceneColoursDefinition> NewSceneColourAdded;
        public event Action<SceneColoursDefinition> SceneColourEdited;
        public event Action<SceneColoursDefinition> SceneColourDeleted;

        /// <summary>
        /// These return the lists themselves, so changes made by callers show up here and in the
        /// next save.
        /// </summary>
        public List<SceneColoursDefinition> Colours => _colours;
        public List<SceneSkyboxDefinition> Skyboxes => _skyboxes;
        public int ColoursCount => _colours.Count;
        public int SkyboxesCount => _skyboxes.Count;

        private SceneColoursManager() { }

        /// <summary>
        /// Rebuilds the colour schemes (built-in first, then the custom ones from the file cache, when
        /// one is registered) and creates the skies once.
        /// </summary>
        public void Initialise()
        {
            // Clearing first lets Initialise run again without doubling entries: five built-in
            // plus two cached schemes give seven on every call.
            _colours.Clear();
            _colours.AddRange(CreateDefaultColours());

            if (Managers.Has<FileCacheManager>())
            {
                var customColours = Managers.Get<FileCacheManager>().GetSceneColours();
                if (customColours != null)
                {
                    // Null entries from the cache are dropped, and each loaded scheme is marked
                    // custom whatever its stored flag, so it is written again on the next save.
                    foreach (var colours in customColours.Where(c => c != null))
                    {
                        colours.IsCustom = true;
                        _colours.Add(colours);
                    }
                }
            }

            // Skies are made only while the list is empty, so later calls keep the same Material
            // objects instead of creating new ones.
            if (_skyboxes.Count == 0)
            {
                _skyboxes.AddRange(CreateDefaultSkyboxes());
            }

            AvailableSceneColoursChanged?.Invoke();
        }

        /// <summary>
        /// Writes the custom colour schemes to the file cache; with none left the cached file is
        /// removed.
        /// </summary>
        public void SaveCustomSceneColoursToCache()
        {
            if (!Managers.Has<FileCacheManager>())
            {
                return;
            }

            // Built-in schemes carry IsCustom false, so they are left out of the array.
            Managers.Get<FileCacheManager>().SaveCustomSceneColours(_colours.Where(c => c.IsCustom).ToArray());
        }

        private static IEnumerable<SceneColoursDefinition> CreateDefaultColours()
        {
            yield return new SceneColoursDefinition("Light Grey", new Color(0.78f, 0.78f, 0.78f, 1f), new Color(0.55f, 0.55f, 0.55f, 1f), false);
            yield return new SceneColoursDefinition("Dark Grey", new Color(0.22f, 0.22f, 0.24f, 1f), new Color(0.42f, 0.42f, 0.45f, 1f), false);
            yield return new SceneColoursDefinition("Blue", new Color(0.12f, 0.2f, 0.33f, 1f), new Color(0.35f, 0.52f, 0.75f, 1f), false);
            yield return new SceneColoursDefinition("White", new Color(0.95f, 0.95f, 0.95f, 1f), new Color(0.75f, 0.75f, 0.78f, 1f), false);
            // The only built-in scheme whose base colour has alpha below 1 (0.4); its grid colour
            // stays fully opaque.
            yield return new SceneColoursDefinition("Transparent Floor", new Color(0.3f, 0.3f, 0.3f, 0.4f), new Color(0.6f, 0.6f, 0.6f, 1f), false);
        }

        private static IEnumerable<SceneSkyboxDefinition> CreateDefaultSkyboxes()
        {
            yield return new SceneSkyboxDefinition("Day", CreateSkyboxMaterial("Day", new Color(0.5f, 0.5f, 0.5f, 1f), new Color(0.37f, 0.35f, 0.34f, 1f), 1.3f));
            yield return new SceneSkyboxDefinition("Overcast", CreateSkyboxMaterial("Overcast", new Color(0.62f, 0.64f, 0.66f, 1f), new Color(0.45f, 0.45f, 0.45f, 1f), 1f));
            yield return new SceneSkyboxDefinition("Night", CreateSkyboxMaterial("Night", new Color(0.1f, 0.12f, 0.2f, 1f), new Color(0.05f, 0.05f, 0.06f, 1f), 0.3f));
        }

        private static Material CreateSkyboxMaterial(string name, Color skyTint, Color groundColour, float exposure)
        {
            // Each sky is a new material on the procedural skybox shader, named from its label, so
            // "Night" gives "Night Skybox"; the three calls below set its tint, ground colour and
            // exposure.
            var material = new Material(Shader.Find(SKYBOX_SHADER_NAME)) { name = name + " Skybox" };
            material.SetColor("_SkyTint", skyTint);
            material.SetColor("_GroundColor", groundColour);
            material.SetFloat("_Exposure", exposure);
            return material;
        }
    }
}
