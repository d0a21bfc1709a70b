/*
 * Holds the current guide difficulty on a shared instance and notifies listeners whenever it is
 * set; the Is… properties and GhostsAreVisible are all derived from that single value.
 */
using UnityEngine;

namespace Tallafen.Guides {
	public class DifficultyManager
	{
		#region Event listeners
		public System.Action OnDifficultyChanged;
		#endregion

		#region Instances
		public static DifficultyManager Instance { get; private set; }
		#endregion

		public DifficultyManager()
		{
			// Only the first constructed manager becomes Instance; later ones still work but
			// cannot be reached through it.
			if(Instance == null)
			{
				Instance = this;
			}
		}

		public GuideDifficulty Difficulty { get; private set; }
		public bool IsAutoPlayback => Difficulty == GuideDifficulty.Level0;
		public bool IsLevel1 => Difficulty == GuideDifficulty.Level1;
		public bool IsLevel2 => Difficulty == GuideDifficulty.Level2;
		public bool IsLevel3 => Difficulty == GuideDifficulty.Level3;
		public bool IsLevel4 => Difficulty == GuideDifficulty.Level4;
		public bool GhostsAreVisible => IsLevel1 || IsLevel2;

		public void SetDifficulty(GuideDifficulty level)
		{
			Difficulty = level;
			OnDifficultyChanged?.Invoke();
		}

	}

}
