using System;
using UnityEngine;

namespace Solrelia.Checklists
{
    /// <summary>
    /// How one step status is shown: the colour of its outlines, pins and list entries, and the
    /// icon of its list entries. The checklists manager holds one for each status.
    /// </summary>
    [Serializable]
    public class StepStatusIndicatorSettings
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Sprite _icon = null;

        public Color Color => _color;
        public Sprite Icon => _icon;
    }
}
