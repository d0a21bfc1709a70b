using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.MultiUserClient;

namespace XR.Animation
{
	/// <summary>
	/// Coordinates between animation logic and animation UI, as well as the AnimationManager.
	/// </summary>
	public interface IAnimationManager
	{
		/// <summary>
		/// The interface that displays available animation controllers and other UI.
		/// </summary>
		IAnimationUI InterfacePanel { get; }
		
		/// <summary>
		/// The animation handler to receive and send animation messages from and to the server.
		/// </summary>
		IAnimationActionHandler AnimationHandler { get; }
		
		/// <summary>
		/// Returns that this user has control over animations.
		/// </summary>
		bool IsInControl { get; }
		
		/// <summary>
		/// If allowed, the user can take control of/release the control over animations.
		/// </summary>
		System.Action<bool> InControlStatusChanged { get; set; }

		/// <summary>
		/// Clears the interface and resets all constituent animation panels.
		/// </summary>
		void ClearAnimationPanels();

		/// <summary>
		/// Sets up an animation interface for the new animation experience.
		/// </summary>
		/// <param name="instanceId">The id of the animation experience.</param>
		/// <param name="modelTransform">The transform of the model from the CAD file.</param>
		/// <param name="modelFile">The CAD file used for the model.</param>
		/// <param name="animationExperiences">A list of the animations that are to be loaded.</param>
		void ManageNewAnimationExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> animationExperiences);

		/// <summary>
		/// Removes the animation manager referenced by the given id from tracked animations, dissociating it from its model's interface.
		/// </summary>
		/// <param name="instanceId">The instance id of the animation experience that needs to be removed.</param>
		void RemoveTrackedAnimationExperience(int instanceId);

		/// <summary>
		/// Sets the visibility state of the animation interface accessor button.
		/// </summary>
		/// <param name="isActive">The state that the display is to be set to.</param>
		void SetActiveState(bool isActive);
		
		/// <summary>
		/// Sets whether the client has permission to view animations.
		/// </summary>
		/// <param name="animationAvailable">The state to set.</param>
		void SetAnimationAvailable(bool animationAvailable);

		/// <summary>
		/// Sets the interface panel to be used to show animations.
		/// </summary>
		/// <param name="interfacePanel">The interface to show animations.</param>
		void SetAnimationInterfacePanel(IAnimationUI interfacePanel);
	}
}
