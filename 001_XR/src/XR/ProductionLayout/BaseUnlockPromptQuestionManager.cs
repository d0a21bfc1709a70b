using System;
using TMPro;
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Carries all the logic for displaying and then removing the unlocked component/component group question.
    /// </summary>
    public class BaseUnlockPromptQuestionManager : MonoBehaviour
    {   
        [Header("Layout Behaviour")]

        [SerializeField] private LayoutBehaviour _layoutBehaviour;
        
        [Header("Path Analysis Manager")]

        [SerializeField] private PathAnalysisManager _pathAnalysisManager;

        [Header("Progress Bar")]

        [SerializeField] private ProgressBarDisplay _progressBar;
        /// <summary>
        /// The total length of the timeout for the Unlock prompt.
        /// </summary>
        [Header("Timeout Duration")]
        [SerializeField] private float _promptTimeoutLength = 15;

        [Header("Header")]
        [SerializeField] private TextMeshProUGUI _headerText;

        [Header("Content")] 
        [SerializeField] private Image _componentImage;
        [SerializeField] private Sprite _defaultImage;
        [SerializeField] private Sprite _groupedComponentImage;
        [SerializeField] private GameObject _singleComponentMessage;
        [SerializeField] private GameObject _groupedComponentMessage;

        /// <summary>
        /// The component instance that was selected to be unlocked, or null if the prompt is currently off.
        /// </summary>
        private ComponentInstance _componentInstance;
        
        /// <summary>
        /// Whether there exists a currently prompt pending the user's response.
        /// </summary>
        private bool _promptPending;

        /// <summary>
        /// The current time of the pending request.
        /// </summary>
        private float _currentRequestTime;
        
        /// <summary>
        /// Instance accessor.
        /// </summary>
        public static UnlockPromptQuestionManager Instance { get; private set; }

        /// <summary>
        /// Whether the Unlock Prompt can currently be displayed or not.
        /// </summary>
        private bool IsPromptDisplayPossible
        {
            get
            {
                // Recording a path analysis blocks the prompt. A missing manager counts as not
                // recording.
                if (_pathAnalysisManager != null && _pathAnalysisManager.IsRecordingInProgress)
                    return false;
                
                return true;
            }
        }
        
        /// <summary>
        /// Kicks off the process of showing the prompt and allowing the user to decide
        /// whether to unlock or not the component.
        /// </summary>
        /// <param name="componentInstance">The instance of a component with which to update the GUI details of the prompt.</param>
        public void ShowPrompt(ComponentInstance componentInstance)
        {
            if (!IsPromptDisplayPossible)
                return;

            // Reset the timer before showing, so a prompt shown again gets the full timeout.
            _currentRequestTime = 0;

            SetPromptDisplay(componentInstance);
            // The bar counts down from full (1) to empty (0) over the timeout.
            _progressBar.SetProgress(1);
            ShowPrompt();
        }

        /// <summary>
        /// Hook to be called from a button which will mark that the user has decided
        /// to unlock the pending component and to close off the prompt.
        /// </summary>
        public void ConfirmUnlock()
        {
            // Read the group and id before ClosePrompt, because ClosePrompt clears
            // _componentInstance.
            GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
            
            bool isGrouped = groupedComponent != null;
            // Grouped components unlock by group index, single ones by instance id.
            int componentId = isGrouped ? groupedComponent.GroupedIndex : _componentInstance.InstanceId;

            ClosePrompt();

            if (isGrouped)
            {
                LayoutBehaviour.Instance.ComponentGroupUnlock(componentId);
            }
            else
            {
                LayoutBehaviour.Instance.ComponentUnlocked(componentId);
            }
        }

        /// <summary>
        /// Hook to be called from a button which will mark that the user has decided
        /// to cancel the request for the component being unlocked and to close off the prompt.
        /// </summary>
        public void CancelUnlock()
        {
            ClosePrompt();
        }

        /// <summary>
        /// Updates the prompt with the appropriate GUI elements representing the referenced BaseComponentInstance.
        /// </summary>
        /// <param name="componentInstance">The instance of a component with which to update the GUI details of the prompt.</param>
        private void SetPromptDisplay(ComponentInstance componentInstance)
        {
            _componentInstance = componentInstance;
            
            GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
            bool isGrouping = groupedComponent != null;
            
            // A group with only one member is shown as a single component, with its own name and
            // image.
            if(isGrouping)
                isGrouping = GroupingManager.Instance.GetGroupedCollectionCount(groupedComponent.GroupedIndex) > 1;
            
            if (isGrouping)
            {
                _headerText.text = $"Unlock {GroupingManager.Instance.GetGroupedCollectionCount(groupedComponent.GroupedIndex)} Components?";
                _componentImage.sprite = _groupedComponentImage;
            }
            else
            {
                _headerText.text = $"Unlock {_componentInstance.CadFile.Name}?";
                    
                if(_componentInstance.CadFile.HasImage)
                    _componentImage.sprite = _componentInstance.CadFile.ImageSprite;
                else
                    _componentImage.sprite = _defaultImage;
            }
            
            // Exactly one of the two messages is active at a time.
            _singleComponentMessage.SetActive(!isGrouping);
            _groupedComponentMessage.SetActive(isGrouping);
        }

        /// <summary>
        /// Shows the prompt and updates the state internally as appropriate.
        /// </summary>
        protected virtual void ShowPrompt()
        {
            _promptPending = true;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Closes the prompt and updates the state internally as appropriate.
        /// </summary>
        private void ClosePrompt()
        {   
            _componentInstance = null;
            _promptPending = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Called when a component's lock state has changed, which will result in cancelling if
        /// the component was unlocked by another user.
        /// </summary>
        /// <param name="locked">Whether the component is now locked or not.</param>
        private void OnComponentLockedStateChanged(int instanceID, bool locked)
        {
            // Only an unlock of the instance this prompt is showing matters. Lock events and other
            // instances are ignored.
            if (_componentInstance != null && _componentInstance.InstanceId == instanceID && !locked)
            {
                GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();

                if (groupedComponent != null)
                {
                    // For a group, the prompt stays open while any member is still locked. It is
                    // cancelled only when no member is locked.
                    foreach (var gc in GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex))
                    {
                        if (BaseComponentManagerBase.Instance.GetLayoutData(gc.gameObject).Type == ComponentType.Locked)
                            return;
                    }
                }
                        
                CancelUnlock();
            }
        }
        
        private void Awake()
        {
            // Instance stays null if this object is the base type rather than
            // UnlockPromptQuestionManager.
            Instance = this as UnlockPromptQuestionManager;
            
            // Starts hidden with cleared state, so Update does nothing until ShowPrompt.
            ClosePrompt();

            // Unsubscribed in OnDestroy, so a destroyed prompt receives no more events.
            _layoutBehaviour.OnComponentLockedStateChanged += OnComponentLockedStateChanged;
        }

        private void Update()
        {
            if (!_promptPending)
                return;

            if (_componentInstance == null || !IsPromptDisplayPossible)
                CancelUnlock();

            _currentRequestTime += Time.deltaTime;

            // With the default 15 s, at 7.5 s the bar shows (15 - 7.5) / 15 = 0.5. Past 15 s the
            // prompt cancels.
            if (_currentRequestTime > _promptTimeoutLength)
            {
                CancelUnlock();
                return;
            }

            _progressBar.SetProgress((_promptTimeoutLength - _currentRequestTime) / _promptTimeoutLength);
        }

        private void OnDestroy()
        {
            _layoutBehaviour.OnComponentLockedStateChanged -= OnComponentLockedStateChanged;
        }
    }
}
