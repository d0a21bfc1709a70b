using System;
using System.Collections.Generic;
using UnityEngine;
using Tallafen.Guides.UI;
using UnityEngine.InputSystem;

namespace Tallafen.Guides
{
    /// <summary>
    /// Plain class, not a MonoBehaviour. The first instance constructed becomes Instance; later
    /// instances still read and write PlayerPrefs but are not reachable through Instance.
    /// </summary>
    public class GuidesSettings
    {
        #region Instance

        /// <summary>
        /// Returns the single instance of the settings 
        /// </summary>
        public static GuidesSettings Instance { get; private set; }

        #endregion

        #region KeyStrings

        /// <summary>
        /// PlayerPrefs keys. Renaming either one drops every stored user value back to its default.
        /// </summary>
        private const string UI_SCALE = "GuidesUIScale";
        private const string MAX_LABELS = "GuidesMaximumLabels";

        #endregion

        #region Properties

        /// <summary>
        /// Returns the UI scale to the user set value
        /// </summary>
        public float UIScale { get; private set; }

        /// <summary>
        /// Returns that the player wants the object that are usually hidden on the main level are shown
        /// </summary>
        public bool HiddenObjectsVisible { get; private set; }

        /// <summary>
        /// Returns if the buttons with the text alignment should be shown
        /// </summary>
        public bool ShowTextAlignmentOptions { get; private set; }

        /// <summary>
        /// Returns the maximum labels that will be shown
        /// </summary>
        public int MaximumLabels { get; private set; }

        /// <summary>
        /// Color of the Highlighted Object in the viewer
        /// </summary>
        public Color HighlightedObjectColor { get; private set; }

        /// <summary>
        /// Color of a whole group of highlighted objects in the viewer
        /// </summary>
        public Color HighlightedGroupColor { get; private set; }

        /// <summary>
        /// Stores the materials of all objects highlighted in the viewer
        /// </summary>
        public Dictionary<MeshRenderer, Material> ObjectMaterials { get; private set; }

        #endregion

        #region Action

        /// <summary>
        /// Raised by ShowHiddenObjects only when invokeAction is true, so callers can change the
        /// flag without notifying listeners.
        /// </summary>
        public Action<bool> OnShowHiddenChanged;

        #endregion

        #region ctor

        public GuidesSettings()
        {
            // Only the first constructed object is registered, so a second constructor call cannot
            // replace the shared instance.
            if (Instance == null)
            {
                Instance = this;
            }

            ObjectMaterials = new Dictionary<MeshRenderer, Material>();
            // In VR the stored scale is used, defaulting to 1.2. Outside VR it is always 2, and
            // the stored value is neither read nor overwritten.
            UIScale = PlatformHandler.IsVR ? PlayerPrefs.GetFloat(UI_SCALE, 1.2f) : 2f;
            MaximumLabels = PlayerPrefs.GetInt(MAX_LABELS, 200);
            ShowTextAlignmentOptions = false;
            HighlightedObjectColor = Color.cyan;
            HighlightedGroupColor = Color.magenta;
            

            // Writes the loaded VR scale straight back, so the key exists after the first run even
            // if the user never changed it.
            if (PlatformHandler.IsVR)
            {
                UpdateUIScale(UIScale);
            }
            // Stores the loaded value, or the default of 200 on first run, back to PlayerPrefs.
            UpdateMaximumLabels(MaximumLabels, true);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Notify our UI buttons of our new custom UI scale
        /// </summary>
        public void UpdateUIScale(float scale)
        {
            // Persisted before the property changes. No range check is made, so zero or negative
            // scales are stored as given.
            PlayerPrefs.SetFloat(UI_SCALE, scale);

            UIScale = scale;
        }

        /// <summary>
        /// Toggle on and off playing hidden objects
        /// </summary>
        public void ShowHiddenObjects(bool show, bool invokeAction)
        {
            HiddenObjectsVisible = show;
            if (invokeAction)
            {
                OnShowHiddenChanged?.Invoke(show);
            }
        }

        /// <summary>
        /// Toggles the disable/enable text alignment UIs activity 
        /// </summary>
        /// <param name="active"></param>
        public void SetTextAlignmentOptionsActive(bool active)
        {
            // The step panel is rewritten at once so the alignment buttons show or hide without
            // waiting for the next step. This needs StepTracker.Instance and its current step to
            // exist.
            ShowTextAlignmentOptions = active;

            // refresh current step UIs
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }

        /// <summary>
        /// Notify our script of our preferred maximum number of labels
        /// </summary>
        public void UpdateMaximumLabels(int numberOfLabels, bool onStart = false)
        {
            PlayerPrefs.SetInt(MAX_LABELS, numberOfLabels);

            MaximumLabels = numberOfLabels;
        }

        /// <summary>
        /// Add a material to a dictionary of all highlighted parts
        /// </summary>
        /// <param name="renderer"></param>
        public void AddMaterialToDictionary(MeshRenderer renderer)
        {
            // Only the first material seen for a renderer is kept, so later highlight materials
            // never overwrite the stored one. Reading renderer.material gives that renderer its
            // own material instance.
            if (!ObjectMaterials.ContainsKey(renderer))
            {
                ObjectMaterials.Add(renderer, renderer.material);
            }
        }

        /// <summary>
        /// Return the material associated with the renderer
        /// </summary>
        /// <param name="renderer">Key</param>
        /// <returns>Value material</returns>
        public Material GetMaterialForRenderer(MeshRenderer renderer)
        {
            // A missing renderer is logged as an error and returns null, so callers must handle
            // null.
            if (ObjectMaterials.ContainsKey(renderer))
            {
                return ObjectMaterials[renderer];
            }
            Debug.LogError("No material stored for renderer " + renderer.name);
            return null;
        }
        #endregion
    }
}
