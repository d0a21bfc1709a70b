/*
 * Records hiding one instance by name: Redo hides it and Undo shows it again through the hide/show
 * manager. The first integer in the instance name serves as the component id. That id lets the
 * undo manager pick this action up when it replays a component's changes after undoing its
 * deletion.
 */
using System.Threading.Tasks;
using XR.Utility;
using XR.Visibility;

namespace XR.UndoRedo
{
    class HideAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
    {
        private readonly string _instanceName;
        private readonly int _componentId;
        public HideAction(string instanceName, string displayName)
        {
            _instanceName = instanceName;
            DetailText = displayName;
            _componentId = StringExtensions.ExtractFirstInt(instanceName);
        }

        public bool ReferencesComponent(int componentId)
        {
            return componentId == _componentId;
        }

        public override string ShortDescription => "Hide";
        public override string DetailText { get; }

        public override Task Redo()
        {
            BaseHideShowManager.Instance.SetInstanceVisibility(false, _instanceName);

            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            BaseHideShowManager.Instance.SetInstanceVisibility(true, _instanceName);

            return Task.CompletedTask;
        }
    }
}
