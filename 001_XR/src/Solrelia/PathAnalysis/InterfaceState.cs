/*
 * Path analysis interface states in numbered order, with Undefined last at 9.
 */
namespace Solrelia.PathAnalysis
{
	public enum InterfaceState
	{
		SelectMode,
		SelectPathAnalysisInstance,
		PathOverview,
		NoHostSelectedPath,
		StartRecording,
		RecordingInProgress,
		RecordingCompleted,
		CMASetUp,
		OrthogAnimSetup,
		Undefined
	}
}
