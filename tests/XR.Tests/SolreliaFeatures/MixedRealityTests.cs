using Solrelia.MixedReality;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Mixed-reality passthrough, on a machine with no passthrough device (no Varjo, Meta or VIVE runtime).</summary>
    public class MixedRealityTests : EngineTest
    {
        readonly XRRig _rig;

        public MixedRealityTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        [Fact]
        public void WithoutAPassthroughDeviceTheManagerTurnsItselfOffAndTheMixedRealityControlsHide()
        {
            // The overlay's mixed reality settings: a toggle that only shows where mixed reality is supported.
            var settings = new GameObject("Mixed Reality Settings");
            settings.transform.SetParent(_rig.Root.transform, false);
            var toggle = new GameObject("Passthrough Toggle").AddComponent<Toggle>();
            toggle.transform.SetParent(settings.transform, false);
            toggle.gameObject.AddComponent<EnableIfMixedRealitySupported>();
            toggle.isOn = true;
            var viewModel = settings.AddComponent<MixedRealitySettingsViewModel>();
            SetField(viewModel, "_mixedRealityToggle", toggle);
            bool changed = false;
            _rig.MixedReality.MixedRealityModeChanged += on => changed = true;
            _rig.Wake();
            FrameLoop.Run(2);

            Assert.Same(_rig.MixedReality, MixedRealityManager.Instance);
            Assert.False(_rig.MixedReality.MixedRealityPossible);
            Assert.False(_rig.MixedReality.enabled);
            Assert.False(_rig.MixedReality.IsUsingMixedReality);
            // The passthrough toggle is hidden, and the settings show mixed reality off.
            Assert.False(toggle.gameObject.activeSelf);
            Assert.False(toggle.isOn);
            Assert.False(changed);
        }
    }
}
