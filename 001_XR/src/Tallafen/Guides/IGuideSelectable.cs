
/*
 * A contract for guide items that can be required, checked and selected.
 */
namespace Tallafen.Guides
{
	public interface IGuideSelectable
	{
		bool SelectionRequired { get; }
		bool CanBeSelected { get; }

		void Select();

		void SetSelectionRequirement(bool required, bool updateData = false);
	}
}
