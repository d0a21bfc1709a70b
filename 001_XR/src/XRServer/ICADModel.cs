/*
 * Loads a CAD model for an experience and drives its transform, component visibility and selection
 * by instance name. SetTransform takes a single float, so scaling is uniform.
 */
using UnityEngine;

namespace XRServer
{
    public interface ICADModel
    {
        void ComponentAllShown();
        void ComponentHidden(string instanceName);
        void ComponentSelected(string instanceName);
        void ComponentShown(string instanceName);
        void LoadModel(ExperienceType expType, string[] additionalExperienceIds, string modelID, string expId, bool useLayoutHeightOffset);
        void RefreshTransform();
        string SelectedComponent { get; }
        void SelectComponent(string instanceName);
        void SetTransform(Vector3 position, Vector3 rotation, float scale);
    }
}
