/*
 * A multi-model move action labelled "Align" that keeps the base class's undo and redo handling
 * and changes only which listener call broadcasts the saved poses.
 */
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
	public class AlignmentAction : BaseMultiModelMoveAction
	{
		public AlignmentAction(UndoRedoModelStruct[] modelStructs, bool redoIncluded = false)
			: base(modelStructs, redoIncluded)
		{
		}
		
		public override string ShortDescription
		{
			get { return "Align"; }
		}
		
		/// <summary>
		/// The count and the four pose arrays go straight to the listener's Align call.
		/// </summary>
		protected override void SendNetworkCommand(IUndoActionListener undoActionListener, int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations)
		{
			undoActionListener.Align(count, instanceIDs, undoPositions, undoRotations, redoPositions, redoRotations);
		}
	}
}
