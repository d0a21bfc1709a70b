using XR.Measurement;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for mass delete of all measures
	/// </summary>
	class MeasureDeleteAllAction : BaseUndoAction, IUndoMeasureAction
	{
		/// <summary>
		/// This is the snapshot of every ruler taken before the delete. Undo restores exactly this
		/// array, so the caller must capture it before clearing.
		/// </summary>
		private readonly RulerDataStruct[] _rulerData;

		public MeasureDeleteAllAction(RulerDataStruct[] rulerData)
		{
			_rulerData = rulerData;
		}

		public override string ShortDescription => "Delete Measurements";

		public override string DetailText => "Delete all measurements";

		/// <summary>
		/// Redo the delete of all measure transforms
		/// </summary>
		public override Task Redo()
		{
			// Redo clears all measurements, not just the rulers in the snapshot.
			BaseMeasurementBehaviour.Instance.RemoveAllMeasurements();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the delete of all measure transforms
		/// </summary>
		public override Task Undo()
		{
			// Undo re-adds every snapshotted ruler in one call.
			BaseMeasurementBehaviour.Instance.AddAll(_rulerData);
			return Task.CompletedTask;
		}
	}
}
