using Solrelia.OpenXR;
using UnityEngine;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>The hand-held interaction menu, opened and closed with the left trigger.</summary>
    public class HandMenuTests : EngineTest
    {
        readonly XRRig _rig;

        public HandMenuTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        void PullLeftTrigger()
        {
            _rig.Left.Press(_rig.Left.Trigger);
            FrameLoop.Step();
            _rig.Left.Release(_rig.Left.Trigger);
        }

        [Fact]
        public void TheLeftTriggerSummonsTheMenuInFrontOfTheUserAndHidesItButNotWhileTheModeAllowsNoMenu()
        {
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            _rig.Wake();
            menus.Wake();
            FrameLoop.Run(30);

            // Before a model is open the mode allows no menu: the trigger leaves it hidden.
            Assert.Equal(InteractionMenuMode.NoInteraction, menus.Menu.InteractionMenuMode);
            PullLeftTrigger();
            FrameLoop.Run(30);
            Assert.False(menus.MenuCanvas.activeInHierarchy);

            // In a single-user layout the menu comes up; the trigger hides it after its fade.
            menus.Menu.SetInteractionMenuMode(InteractionMenuMode.SingleUserLayouts);
            FrameLoop.Run(60);
            Assert.Equal(FadeState.FullyVisible, menus.Menu.CurrentFadeState);
            PullLeftTrigger();
            FrameLoop.Run(30);
            Assert.Equal(FadeState.FullyHidden, menus.Menu.CurrentFadeState);
            Assert.False(menus.MenuCanvas.activeInHierarchy);

            // Turned to the side, the trigger summons it a metre in front of the head and fades it in.
            _rig.Head.localRotation = Quaternion.Euler(0, 90, 0);
            PullLeftTrigger();
            Assert.True(menus.MenuCanvas.activeInHierarchy);
            Assert.True((menus.Menu.transform.position - (_rig.Head.position + Vector3.right)).magnitude < 1e-3f);
            FrameLoop.Run(60);
            Assert.Equal(1f, menus.MenuCanvas.GetComponent<CanvasGroup>().alpha);
            Assert.True(menus.Menu.InteractionMenuActive);
        }
    
        void PressLeftMenu()
        {
            _rig.Left.Press(_rig.Left.Menu);
            FrameLoop.Step();
            _rig.Left.Release(_rig.Left.Menu);
        }

        [Fact]
        public void TheOverlayMenuTakesTheHandMenusPlaceAndStopsTheStickUntilItClosesAndGuidesKeepTheHandMenuAway()
        {
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            _rig.Wake();
            menus.Wake();
            FrameLoop.Run(2);
            // The player scene's player manager reports ready, which arms the overlay's menu button.
            ScenePieces.Child(null, "Player Manager").AddComponent<PlayerManager>();
            menus.Menu.SetInteractionMenuMode(InteractionMenuMode.SingleUserLayouts);
            FrameLoop.Run(60);
            Assert.Equal(FadeState.FullyVisible, menus.Menu.CurrentFadeState);

            // The left menu button opens the overlay: the hand menu goes, and the stick no longer drives gestures.
            PressLeftMenu();
            FrameLoop.Run(30);
            Assert.True(menus.Overlay.MenuActive);
            Assert.True(_rig.Gestures.OverlayMenuActive);
            Assert.Equal(FadeState.FullyHidden, menus.Menu.CurrentFadeState);
            _rig.Right.Stick(new Vector2(0, 1));
            Assert.Equal(Vector2.zero, _rig.Right.Gesture.TouchPadValue);
            _rig.Right.Stick(Vector2.zero);

            // Closing it brings the hand menu back where it was.
            PressLeftMenu();
            FrameLoop.Run(60);
            Assert.False(menus.Overlay.MenuActive);
            Assert.False(_rig.Gestures.OverlayMenuActive);
            Assert.Equal(FadeState.FullyVisible, menus.Menu.CurrentFadeState);

            // In a guide the hand menu is hidden and the trigger does not bring it back.
            menus.Menu.SetInteractionMenuMode(InteractionMenuMode.SingleUserGuides);
            FrameLoop.Run(30);
            PullLeftTrigger();
            FrameLoop.Run(30);
            Assert.False(menus.MenuCanvas.activeInHierarchy);
        }

        [Fact]
        public void APopupMenuThePointerMovesOntoWhileItFadesInStaysOpenWhenItsActivatorIsLeft_AndClosesWhenThePointerLeavesIt()
        {
            var popup = Make<XR.UI.PopupMenuViewModel>("Popup");
            popup.gameObject.AddComponent<CanvasGroup>();
            SetField(popup, "optionButtons", ScenePieces.Child(popup.gameObject, "Options").transform);

            // The activator shows it; the pointer moves onto the menu while it still fades in, and the activator lets go.
            popup.Show(0);
            FrameLoop.Run(5);
            var pointer = new UnityEngine.EventSystems.PointerEventData(null);
            popup.OnPointerEnter(pointer);
            popup.Hide();
            FrameLoop.Run(60);
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal(1f, popup.GetComponent<CanvasGroup>().alpha);

            popup.OnPointerExit(pointer);
            FrameLoop.Run(60);
            Assert.False(popup.gameObject.activeSelf);
        }
    }
}
