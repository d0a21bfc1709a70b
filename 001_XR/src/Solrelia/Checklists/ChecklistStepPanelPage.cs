/*
 * Base class for the three step tabs. Initialise stores the manager and the owning panel once and
 * sets _hasInitialised, which the subclasses check before calling it. UpdateInterfaceForStep
 * records the displayed step, which subclasses read after calling base.
 */
using Solrelia.Checklists;
using UnityEngine;

namespace Solrelia.Checklists
{
    public class ChecklistStepPanelPage : MonoBehaviour
    {
        [SerializeField] GameObject _tabGraphic = null;
        protected bool _hasInitialised = false;

        protected ChecklistsManager _checklistsManager;
        protected ChecklistStepPanel _stepPanel;

        protected ChecklistStep _currentStep;

        public GameObject TabGraphic => _tabGraphic;

        public virtual void Initialise(ChecklistStepPanel stepPanel)
        {
            if (!_hasInitialised)
            {
                _checklistsManager = ChecklistsManager.Instance;
                _stepPanel = stepPanel;
                _hasInitialised = true;
            }
        }

        public virtual void UpdateInterfaceForStep(ChecklistStep step)
        {
            _currentStep = step;
        }

        public virtual void SetActive(bool active)
        {
            // Shows or hides the whole tab page.
            this.gameObject.SetActive(active);
        }
    }
}
