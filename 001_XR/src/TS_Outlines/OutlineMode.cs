/*
 * Chooses which parts get an outline and whether a silhouette is drawn.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace TS_Outlines
{
	public enum OutlineMode
	{
		OutlineAll,
		OutlineVisible,
		OutlineHidden,
		OutlineAndSilhouette,
		SilhouetteOnly
	}
}
