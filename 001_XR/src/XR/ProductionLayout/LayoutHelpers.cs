/*
 * Decides whether a component should be treated as locked: it is if its own layout entry, or the
 * entry of any other member of its group, has type Locked or Rigid.
 */
namespace XR.ProductionLayout {
    static class LayoutHelpers {
        public static bool DetermineComponentLockedStatus(ComponentInstance component, ComponentManager componentManager, out LayoutComponent componentData) {
            componentData = null;
            if (component == null) {
                return false;
            }

            bool bLocked = false;

            // A component with no layout entry is reported unlocked and componentData stays null,
            // even if other members of its group are locked.
            var layoutComponent = componentManager.GetLayoutDataById(component.InstanceId);
            if (layoutComponent == null) {
                return false;
            }

            // componentData is set to the component's own entry before the group check, so callers
            // get it back whether the result is true or false.
            componentData = layoutComponent;

            bLocked = layoutComponent.Type == ComponentType.Locked || layoutComponent.Type == ComponentType.Rigid;
            if (bLocked) {
                return bLocked;
            }

            var grouped = component.GetComponent<GroupedComponent>();
            if (grouped) {
                var group = GroupingManager.Instance.GetGroupedComponentCollection(grouped.GroupedIndex);
                for (int i = 0; i < group.Count; i++) {
                    if (group[i] == component) {
                        continue;
                    }

                    layoutComponent = componentManager.GetLayoutDataById(group[i].InstanceId);
                    if (layoutComponent == null) {
                        continue;
                    }
                    bLocked = layoutComponent.Type == ComponentType.Locked || layoutComponent.Type == ComponentType.Rigid;
                    if (bLocked) {
                        return bLocked;
                    }
                }
            }

            return bLocked;
        }
    }
}
