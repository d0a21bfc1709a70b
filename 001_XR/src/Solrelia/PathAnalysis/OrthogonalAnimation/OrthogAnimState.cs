/*
 * Steps of orthogonal animation setup, running from not active through selection, positions and
 * settings to confirmation and edit.
 */
using Solrelia.PathAnalysis;
using Solrelia.URPAssetManagement;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
	public enum OrthogAnimState
	{
		NotInOrthogAnimMode,
		InitialSelection,
		SelectComponent,
		SetStartPosition,
		SelectEndPosition,
		OtherSettings,
		EndConfirmationMode,
		Edit
	}
}
