using System.Threading.Tasks;
using XR.Visibility;

namespace XR.UndoRedo
{
	class ShowAllAction : BaseUndoAction
	{
		/// <summary>
		/// Only the names hidden at the time of the show are kept, so undo re-hides exactly those.
		/// </summary>
		private readonly string[] _hiddenComponentNames;

		public ShowAllAction(string[] hiddenComponentNames)
		{
			_hiddenComponentNames = hiddenComponentNames;
		}

		public override string ShortDescription => "Show All";

		public override string DetailText => "show all hidden items";

		/// <summary>
		/// Redo the show all
		/// </summary>
		public override Task Redo()
		{
			// Redo shows everything currently hidden, which may include items hidden after the
			// snapshot.
			BaseHideShowManager.Instance.ShowAll(false);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the show all as a set of hides
		/// </summary>
		public override Task Undo()
		{
			foreach (var item in _hiddenComponentNames)
			{
				BaseHideShowManager.Instance.SetInstanceVisibility(false, item);
			}
			return Task.CompletedTask;
		}
	}
}
