/*
 * Holds the checklist interface states, the kinds of checklist edit and the step status colours;
 * in the state and status lists Undefined comes last, not at zero.
 */
namespace Solrelia.Checklists
{
	public enum ChecklistInterfaceState
	{
		SelectChecklistIdentifier,
		SelectChecklistInstance,
		ChecklistOverview,
		StepDetails,
		NoHostChecklist,
		Undefined
	}

	public enum ChecklistModificationType
	{
		ChecklistNameChanged,
		ChecklistSummaryChanged,
		ChecklistDescriptionChanged,
		ChecklistStepAdded,
		ChecklistStepRemoved,
		StepStatus,
		StepSummary,
		StepDescription,
		StepPinTransform,
		StepTextComment,
		StepLinkedSessionComment,
		StepLinkedPartsChanged
	}

	public enum StepStatus
	{
		Red,
		Orange,
		Green,
		Undefined
	}
}
