/*
 * Panel elements are told of a newly highlighted guide object and CAD node through a normal call
 * and a late call.
 */
using XR.Assembly;

namespace Tallafen.Guides.UI
{
	public interface IAuthorPanelElement
	{
		void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode);
		void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode);
	}
}
