/*
 * Drives the component manipulation analysis panel by reacting to events from the
 * ComponentManipulationAnalysisManager singleton. It shows the page that matches the current
 * CMAState, fills the two scroll views with one row per analysis target, and keeps the confirm,
 * reset and start-position buttons enabled or disabled. Button handlers only forward requests to
 * the manager, which then raises the events that redraw the panel. DisplayInitialView has to run
 * before any handler, because Initialise is what sets _manager and hooks up the events.
 */
using UnityEngine;
using Solrelia.InteractionMenu;
using XR.ProductionLayout;
using UnityEngine.SceneManagement;
using Solrelia.PathAnalysis.UI;
using System.Collections.Generic;
using UnityEngine.UI;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using TMPro;

namespace Solrelia.PathAnalysis
{
	public class PathAnalysisCMAModeInterface : MonoBehaviour
	{
		[SerializeField, Header("Select Component page")]
		GameObject _selectComponentPage;
		[SerializeField]
		InteractionMenuToggle _selectComponentToggle;
		[SerializeField]
		Button _confirmComponentSelectionButton;
		[SerializeField]
		CanvasGroup _confirmComponentSelectionButtonCG;

		[SerializeField]
		GameObject _noSelectionContainer;
		[SerializeField]
		GameObject _scrollViewContainer;
		[SerializeField]
		Transform _componentSelectionScrollViewContent;
		[SerializeField]
		PathAnalysisTargetDetailsRow _analysisTargetDetailsRow;

		[SerializeField, Header("Set Start Position page")]
		GameObject _setStartPositionPage;

		[SerializeField]
		Transform _selectedComponentsScrollViewContent;
		[SerializeField]
		Sprite _defaultThumbnailImage;

		[SerializeField]
		ButtonBehaviour _resetPositionButton;
		[SerializeField]
		ButtonBehaviour _confirmStartPositionButton;

		[SerializeField, Header("Ready To Move to End page")]
		GameObject _readyToMoveToEndPointPage;

		[SerializeField, Header("Manipulating Component page")]
		GameObject _manipulatingComponentPage;

		[SerializeField, Header("Manipulation Complete page")]
		GameObject _manipulationCompletePage;

		/// <summary>
		/// Filled in by Initialise; every handler below dereferences it without a null check.
		/// </summary>
		ComponentManipulationAnalysisManager _manager;
		/// <summary>
		/// Key of the layout manager's shared action toggle group, kept so OnDestroy can leave the
		/// same group that Initialise joined.
		/// </summary>
		string _layoutsActionKey;

		private bool _hasInitialised;

		/// <summary>
		/// The _hasInitialised guard makes this run once, so calling DisplayInitialView again does
		/// not add duplicate event handlers. Joining the layout toggle group makes the select
		/// toggle take part in that group with the menu's other action toggles.
		/// </summary>
		void Initialise()
		{
			if (_hasInitialised == false)
			{
				_manager = ComponentManipulationAnalysisManager.Instance;
				_manager.CurrentCMAStateChanged += OnCurrentCMAStateChanged;
				_manager.CurrentAnalysisTargetComponentsChanged += OnCurrentAnalysisTargetComponentsChanged;
				_manager.CurrentAnalysisTargetComponentHasMoved += OnCurrentAnalysisTargetComponentHasMoved;
				_manager.ValidAnalysisTargetComponentsStateChanged += SetConfirmComponentSelectionAvailability;

				_layoutsActionKey = InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey;
				_selectComponentToggle.SetInteractionToggleGroupKey(_layoutsActionKey);
				InteractionMenuManager.Instance.AddToInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);

				_hasInitialised = true;
			}
		}

		/// <summary>
		/// Undoes Initialise only if it ran; the manager null check skips unhooking events when the
		/// reference is null, but the toggle is still removed from the group.
		/// </summary>
		void OnDestroy()
		{
			if (_hasInitialised)
			{
				if (_manager != null)
				{
					_manager.CurrentCMAStateChanged -= OnCurrentCMAStateChanged;
					_manager.CurrentAnalysisTargetComponentsChanged -= OnCurrentAnalysisTargetComponentsChanged;
					_manager.CurrentAnalysisTargetComponentHasMoved -= OnCurrentAnalysisTargetComponentHasMoved;
					_manager.ValidAnalysisTargetComponentsStateChanged -= SetConfirmComponentSelectionAvailability;
				}
				InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);
			}
		}

		public void DisplayInitialView()
		{
			Initialise();
			_selectComponentToggle.SetToggleState(true, false);
		}

		/// <summary>
		/// Both containers are hidden first so that exactly one ends up visible: the no-selection
		/// message for an empty list, or the scroll view when there is at least one target.
		/// </summary>
		public void OnCurrentAnalysisTargetComponentsChanged(List<AnalysisTargetComponent> analysisTargets)
		{
			_noSelectionContainer.SetActive(false);
			_scrollViewContainer.SetActive(false);

			if (analysisTargets.Count == 0)
			{
				_noSelectionContainer.SetActive(true);
				return;
			}

			_scrollViewContainer.SetActive(true);

			SetAnalysisTargetViewEntries(analysisTargets, _componentSelectionScrollViewContent);
		}

		public void OnCurrentAnalysisTargetComponentHasMoved(AnalysisTargetComponent movedComponent)
		{
			UpdateButtonsAvailability();
		}

		/// <summary>
		/// Reset is enabled unless every target is at its end pose, and confirming the start is
		/// disabled as soon as any target is. Example: with two targets and one at its end pose,
		/// reset stays enabled and confirm is disabled.
		/// </summary>
		public void UpdateButtonsAvailability()
		{
			_resetPositionButton.interactable = !_manager.AllTargetsAtEndPositionAndRotation();
			_confirmStartPositionButton.interactable = !_manager.AnyTargetsAtEndPositionAndRotation();
		}


		public void PageBackRequested()
		{
			Debug.LogError("Do some handling for going back a page here");
		}

		void OnCurrentCMAStateChanged(CMAState state)
		{
			SetInterfaceForCurrentState(state);
		}

		/// <summary>
		/// Each page is toggled by its own comparison, so the page for the given state is shown and
		/// the others are hidden; a state outside these five hides every page.
		/// </summary>
		void SetInterfaceForCurrentState(CMAState state)
		{
			_selectComponentPage.SetActive(state == CMAState.SelectComponent);
			_setStartPositionPage.SetActive(state == CMAState.SetStartPosition);
			_readyToMoveToEndPointPage.SetActive(state == CMAState.ReadyToMoveToEnd);
			_manipulatingComponentPage.SetActive(state == CMAState.ManipulatingComponent);
			_manipulationCompletePage.SetActive(state == CMAState.ManipulationSuccessfullyComplete);

			switch (state)
			{
				case (CMAState.SelectComponent):
					// Entering selection turns the select toggle back on and moves the target rows
					// into the component selection list.
					_selectComponentToggle.SetToggleState(true, false);
					SetAnalysisTargetViewEntries(_manager.CurrentAnalysisTargets, _componentSelectionScrollViewContent);
					break;
				case (CMAState.SetStartPosition):
					// The same row objects move into the selected components list, because
					// SetAnalysisTargetViewEntries reuses each target's existing row instead of
					// making a new one.
					UpdateButtonsAvailability();
					_selectComponentToggle.SetToggleState(false, false);
					SetAnalysisTargetViewEntries(_manager.CurrentAnalysisTargets, _selectedComponentsScrollViewContent);
					break;
				default:
					// Later states do not touch the rows' placement and only pass the new state on
					// to every target.
					foreach (AnalysisTargetComponent analysisTarget in _manager.CurrentAnalysisTargets)
					{
						analysisTarget.SetCMAState(state);
					}
					break;
			}
		}

		/// <summary>
		/// Selecting parts in the layout is switched on only while the select toggle is on.
		/// </summary>
		public void OnSelectComponentToggleValueChanged(bool isOn)
		{
			_manager.SetLayoutPartSelectEnabled(isOn);
		}

		public void OnExitCMAModeButtonPressed()
		{
			_manager.ExitCMAMode();
		}

		public void OnConfirmComponentSelectionButtonPressed()
		{
			_manager.SetCurrentState(CMAState.SetStartPosition);
		}

		public void OnClearSelectedComponentButtonPressed()
		{
			_manager.ClearCurrentAnalysisTargets();
		}

		public void OnResetSelectedComponentPositionButtonPressed()
		{
			_manager.ResetAnalysisTargetsPositions();
		}

		public void OnConfirmComponentStartPositionButtonPressed()
		{
			_manager.ConfirmAnalysisTargetsStartPositions();
		}

		public void OnEditStartPositionButtonPressed()
		{
			_manager.ReturnToEditStartPositionMode();
		}

		public void OnUsePathAnalysisModeButtonPressed()
		{
			_manager.UsePathAnalysisRequested();
		}

		public void OnRestartAttemptButtonPressed()
		{
			_manager.RestartCurrentAttempt();
		}

		/// <summary>
		/// Done clears the targets, as the clear button does; the manager's target-changed event
		/// then shows the empty-selection view.
		/// </summary>
		public void OnDoneButtonPressed()
		{
			_manager.ClearCurrentAnalysisTargets();
		}

		/// <summary>
		/// Besides disabling the button, the CanvasGroup alpha is halved so the button looks dimmed
		/// while no valid selection exists.
		/// </summary>
		void SetConfirmComponentSelectionAvailability(bool available)
		{
			_confirmComponentSelectionButton.interactable = available;
			_confirmComponentSelectionButtonCG.alpha = available ? 1.0f : 0.5f;
		}

		/// <summary>
		/// A row is instantiated only for a target that has none yet, so each target keeps one row
		/// that is moved between the two scroll views. SetParent with false keeps the row's local
		/// layout values instead of its world position. Every row is then synced to the manager's
		/// current state.
		/// </summary>
		void SetAnalysisTargetViewEntries(List<AnalysisTargetComponent> analysisTargets, Transform scrollViewContent)
		{
			foreach (AnalysisTargetComponent analysisTarget in analysisTargets)
			{
				if (analysisTarget.LinkedDisplayRow == null)
				{
					PathAnalysisTargetDetailsRow newRow = Instantiate(_analysisTargetDetailsRow);
					newRow.SetLinkedContent(analysisTarget);
					analysisTarget.SetLinkedDisplayRowEntry(newRow);
				}
				analysisTarget.LinkedDisplayRow.transform.SetParent(scrollViewContent, false);

				analysisTarget.SetCMAState(_manager.CurrentCMAState);
			}
		}
	}
}
