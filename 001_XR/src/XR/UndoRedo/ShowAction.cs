/*
 * Records showing one instance, addressed by name. Redo makes that instance visible and Undo hides
 * it again, both through BaseHideShowManager.SetInstanceVisibility.
 */
using XR.Utility;
using System.Threading.Tasks;
using XR.Visibility;

namespace XR.UndoRedo
{
	class ShowAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
	{
		private readonly string _instanceName;
		private readonly int _componentId;

		public ShowAction(string instanceName, string displayName)
		{
			_instanceName = instanceName;
			DetailText = displayName;
			// The first number in the instance name is the component id that ReferencesComponent
			// compares against.
			_componentId = instanceName.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentId;
		}

		public override string ShortDescription => "Show";

		public override string DetailText { get; }

		/// <summary>
		/// Redo the show
		/// </summary>
		public override Task Redo()
		{
			BaseHideShowManager.Instance.SetInstanceVisibility(true, _instanceName);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the show as a hide
		/// </summary>
		public override Task Undo()
		{
			// Undo always hides the instance, whatever its visibility was before it was shown.
			BaseHideShowManager.Instance.SetInstanceVisibility(false, _instanceName);
			return Task.CompletedTask;
		}
	}
}
