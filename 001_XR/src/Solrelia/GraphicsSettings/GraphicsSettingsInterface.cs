/*
 * Describes a graphics settings menu as editor-made assets: a root list of controls, each a
 * toggle, slider or selection that reports its kind through an overridden ControlType. A toggle
 * holds further controls for its off and on states, so the assets can form a tree of controls.
 * These types only hold data; they neither read nor apply settings.
 */
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    [CreateAssetMenu(fileName="GraphicsSettingsInterface", menuName = "Solrelia/Graphics Settings/Interface")]
    public class GraphicsSettingsInterface : ScriptableObject
    {
        /// <summary>
        /// Top-level controls; further controls can hang off any toggle's OffSubOptions and
        /// OnSubOptions.
        /// </summary>
        public GraphicsSettingsInterfaceControl[] GraphicsSettingsOptions;
    }

    [System.Serializable]
    public class GraphicsSettingsInterfaceControl : ScriptableObject
    {
        [Header("Control")]
        public GraphicsSettingsInterfaceOptionTypeEnum ControlOptionEnum;
        /// <summary>
        /// The base class reports Unknown, and each of the three subclasses here overrides it with
        /// its own kind, so a control made from the base type stays Unknown.
        /// </summary>
        public virtual GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Unknown;
        public string ControlNameOverride = string.Empty;
        public string ControlTooltip = string.Empty;
    }
    
    /// <summary>
    /// Each entry in the sub-option arrays below is itself any GraphicsSettingsInterfaceControl,
    /// including another toggle, which is what lets controls nest to any depth.
    /// </summary>
    [CreateAssetMenu(fileName="GraphicsSettingsInterfaceControlToggle", menuName = "Solrelia/Graphics Settings/UI Control/Toggle")]
    public class GraphicsSettingsInterfaceControlToggle : GraphicsSettingsInterfaceControl
    {
        [Header("Toggle Specific Values")]
        public string[] ToggleValues;
        [Header("Toggle Off Sub Menu Controls")]
        [Tooltip("Collection of menu controls that should be available when this toggle is in the 'Off' state")]
        public GraphicsSettingsInterfaceControl[] OffSubOptions;
        [Header("Toggle On Sub Menu Controls")]
        [Tooltip("Collection of menu controls that should be available when this toggle is in the 'On' state")]
        public GraphicsSettingsInterfaceControl[] OnSubOptions;
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Toggle;
    }
    
    [CreateAssetMenu(fileName="GraphicsSettingsInterfaceControlSlider", menuName = "Solrelia/Graphics Settings/UI Control/Slider")]
    public class GraphicsSettingsInterfaceControlSlider : GraphicsSettingsInterfaceControl
    {
        [Header("Slider Specific Values")]
        public float MinValue;
        public float IncrementSize;
        public int NumberOfIncrements;
        public bool WholeNumbers;
        
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Slider;
    }
    
    [CreateAssetMenu(fileName="GraphicsSettingsInterfaceControlSelection", menuName = "Solrelia/Graphics Settings/UI Control/Selection")]
    public class GraphicsSettingsInterfaceControlSelection : GraphicsSettingsInterfaceControl
    {
        [Header("Selection Specific Values")]
        public string[] SelectionValues;
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Selection;
    }
}
