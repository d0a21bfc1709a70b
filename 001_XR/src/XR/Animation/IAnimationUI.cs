namespace XR.Animation
{
	/// <summary>
	/// Displays a list of animations that can be interacted with.
	/// </summary>
	public interface IAnimationUI
	{
		/// <summary>
		/// Animation interfaces need to be initialised and associated with an AnimationManager before they are displayed.
		/// </summary>
		/// <param name="animManager">The AnimationManager that this interface will fetch animations from.</param>
		void Initialise(AnimationManager animManager);

		/// <summary>
		/// Animation UI row selections will filter down to the IanimationController,
		/// which should be let out when IanimationController is implemented. Thus,
		/// animation UI classes must have the ability to handle selection.
		/// </summary>
		void AnimationRowSelected(IAnimationController animation);
		
		/// <summary>
		/// Adds the animation experience manager to the list of managers, as well as a new row to the UI.
		/// </summary>
		/// <param name="animExp">The animation experience manager to be added.</param>
		bool AddAnimationExperienceManager(IAnimationController animExp);
		
		/// <summary>
		/// Gets the preview row associated with the animation experience manager.
		/// </summary>
		/// <param name="animExp">The animation experience manager that is used to retrieve the preview row.</param>
		AnimationPreviewRow GetPreviewRowForAnimExp(IAnimationController animExp);
		
		/// <summary>
		/// Removes the associated animation experience manager and preview row.
		/// </summary>
		/// <param name="animExp">The animation experience manager that will be removed.</param>
		bool RemoveAnimationExperienceManager(IAnimationController animExp);

		/// <summary>
		/// Iterates through managed animations and sets their playback mode to 'Beginning'.
		/// </summary>
		void SetAllToBeginning();

		/// <summary>
		/// Iterates through managed animations and pauses them.
		/// </summary>
		void PauseAll();
	}
}
