/*
 * VR video panel whose Initialise waits until the base has prepared and paused the video before
 * turning on curved UI rendering; the panel closes itself when destroyed.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using XR.External;
using XR.General;
using XR.UI;
using TMPro;
using CurvedUI;
using UnityEngine.XR;

namespace Tallafen.Guides.UI {
    public class GuidesVideoPanelVR : GuidesVideoPanel {
        [Header("VR")]
        [SerializeField] private CurvedUISettings _curvedUI;
        public override async Task Initialise(GuidesMediaItem mediaItem) {
            // Prepare video
            await base.Initialise(mediaItem);
            _curvedUI.enabled = true;

        }

        public override void Maximise() { 
        }
        private void OnDestroy() {
            ClosePanel();
        }
    }
}
