/*
 * Lists feature kinds, with Unsupported first at zero, and a display contract that shows titled
 * errors and runs a close action.
 */
using System;

namespace XR.General
{
	public enum EFeatureType
	{
		Unsupported,
		ProductBuild,
		ProductionLayout,
		Visualization,
		FactoryLayout,
		DesignReview,
		GuidesAuthor,
		GuidesOperator,
		VisualDigitalTwin,
		Cintoo,
		TimeAndMotion
	}

	public interface IErrorDisplay
	{
		void SetCloseAction(Action onClose);
		void ShowError(string title, string message, bool forceActiveRecursively = true);
	}
}
