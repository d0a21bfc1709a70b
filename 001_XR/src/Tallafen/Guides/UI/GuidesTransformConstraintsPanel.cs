/*
 * Makes every edit in the base constraints panel persist into the guide data. Each overridden
 * handler first lets the base apply the change, then calls SaveConstraints. SaveConstraints copies
 * the whole constraint set of the active component instance into the data manager under the
 * current GuidesObject. Saves happen only while both _guidesObject and the base's _activeObject
 * are set. Switching objects saves the previous one first, and disabling the panel saves again.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The transform constraints panel of the author info panel: it edits the constraints of the
    /// shown object's component instance and keeps them in the guide's data.
    /// </summary>
    public class GuidesTransformConstraintsPanel : TransformConstraintsPanel
    {
        /// <summary>
        /// The data entry that saves go to. It is paired with the base's _activeObject, whose
        /// constraints are copied.
        /// </summary>
        private GuidesObject _guidesObject;

        /// <summary>
        /// Shows the constraints of the object; objects that cannot be constrained hide the panel.
        /// The constraints of the object shown before are saved first.
        /// </summary>
        public void UpdateActiveConstrainableObject(GuidesObject guidesObject)
        {
            // Runs before the fields change, so the previous object's constraints are stored under
            // that object rather than the new one.
            SaveConstraints();

            _guidesObject = guidesObject;
            // Only components and assembly nodes use their CompInstance. Any other object, or
            // null, counts as not constrainable, and so does an instance with null Constraints.
            var constrainable = guidesObject != null && (guidesObject.IsComponent || guidesObject.IsAssemblyNode) ? guidesObject.CompInstance : null;
            bool canConstrain = constrainable != null && constrainable.Constraints != null;

            gameObject.SetActive(canConstrain);
            if (canConstrain)
            {
                // Hands the component instance to the base overload of the same name.
                UpdateActiveConstrainableObject(constrainable);
            }
            else
            {
                // Both are cleared, so later handler calls make SaveConstraints return without
                // writing.
                _activeObject = null;
                _guidesObject = null;
            }
        }

        /// <summary>
        /// Every handler below follows the same order: the base applies the change to the instance
        /// first, then the result is saved.
        /// </summary>
        public override void OnLockManipulationInXToggled(bool isOn)
        {
            base.OnLockManipulationInXToggled(isOn);
            SaveConstraints();
        }

        public override void OnLockManipulationInYToggled(bool isOn)
        {
            base.OnLockManipulationInYToggled(isOn);
            SaveConstraints();
        }

        public override void OnLockManipulationInZToggled(bool isOn)
        {
            base.OnLockManipulationInZToggled(isOn);
            SaveConstraints();
        }

        public override void OnLockRotationInXToggled(bool isOn)
        {
            base.OnLockRotationInXToggled(isOn);
            SaveConstraints();
        }

        public override void OnLockRotationInYToggled(bool isOn)
        {
            base.OnLockRotationInYToggled(isOn);
            SaveConstraints();
        }

        public override void OnLockRotationInZToggled(bool isOn)
        {
            base.OnLockRotationInZToggled(isOn);
            SaveConstraints();
        }

        public override void SetRotationPivotToCentre(bool isOn)
        {
            base.SetRotationPivotToCentre(isOn);
            SaveConstraints();
        }

        public override void SetRotationPivotToPivot(bool isOn)
        {
            base.SetRotationPivotToPivot(isOn);
            SaveConstraints();
        }

        /// <summary>
        /// Refreshing a limit is saved the same way as a toggle.
        /// </summary>
        public override void OnRefreshXLimitsPressed()
        {
            base.OnRefreshXLimitsPressed();
            SaveConstraints();
        }

        public override void OnRefreshYLimitsPressed()
        {
            base.OnRefreshYLimitsPressed();
            SaveConstraints();
        }

        public override void OnRefreshZLimitsPressed()
        {
            base.OnRefreshZLimitsPressed();
            SaveConstraints();
        }

        public override void OnRotationLimitXMinSet(float value)
        {
            base.OnRotationLimitXMinSet(value);
            SaveConstraints();
        }

        public override void OnRotationLimitXMaxSet(float value)
        {
            base.OnRotationLimitXMaxSet(value);
            SaveConstraints();
        }

        public override void OnRotationLimitYMinSet(float value)
        {
            base.OnRotationLimitYMinSet(value);
            SaveConstraints();
        }

        public override void OnRotationLimitYMaxSet(float value)
        {
            base.OnRotationLimitYMaxSet(value);
            SaveConstraints();
        }

        public override void OnRotationLimitZMinSet(float value)
        {
            base.OnRotationLimitZMinSet(value);
            SaveConstraints();
        }

        public override void OnRotationLimitZMaxSet(float value)
        {
            base.OnRotationLimitZMaxSet(value);
            SaveConstraints();
        }

        private void SaveConstraints()
        {
            // Returns without saving when no object is shown or no guide data is loaded. In that
            // case edits stay only on the instance.
            if (_guidesObject == null || _activeObject == null || GuidesManager.Instance == null || GuidesManager.Instance.DataManager == null)
            {
                return;
            }
            // Writes the instance's full constraint set, not just the field that changed.
            GuidesManager.Instance.DataManager.SetConstraints(_guidesObject, _activeObject.Constraints);
        }

        private void OnDisable()
        {
            // One more save when the panel is turned off or destroyed.
            SaveConstraints();
        }
    }
}
