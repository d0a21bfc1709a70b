/*
 * Holds a list of pointer smoothing presets, picks one by index and pushes it to every handler in
 * _smoothPointerHandlers. Start applies the index from ApplicationManager.Instance, and each later
 * SetPointerSmoothingSetting call replaces the preset on all handlers at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

namespace Solrelia.OpenXR
{
    public class SmoothPointerManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so whichever instance runs Awake last is the one returned.
        /// </summary>
        public static SmoothPointerManager Instance { get; private set; }

        [SerializeField]
        private List<PointerSmoothingSettings> _pointerSmoothingSettingList = new List<PointerSmoothingSettings>();

        [SerializeField]
        private SmoothPointerHandler[] _smoothPointerHandlers;


        [Header("Pointer Smoothing")]
        [SerializeField]
        private PointerSmoothingSettings _currentSmoothingParameters;

        /// <summary>
        /// SETTING FUNCTIONS: Used to updating manager settings.
        /// </summary>
        #region Setting Functions

        public void SetPointerSmoothingSetting(int settingIndex)
        {
            // Out-of-range indices snap to the nearest end of the list: with three presets, 5
            // becomes 2 and -1 becomes 0.
            settingIndex = Mathf.Clamp(settingIndex, 0, _pointerSmoothingSettingList.Count - 1);
            _currentSmoothingParameters = _pointerSmoothingSettingList[settingIndex];

            foreach (SmoothPointerHandler smoothPointer in _smoothPointerHandlers)
            {
                smoothPointer.SetPointerSmoothingSetting(_currentSmoothingParameters);
            }
        }

        #endregion

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            SetPointerSmoothingSetting(ApplicationManager.Instance.PointerSmoothingSettingIndex);
        }

    }
}
