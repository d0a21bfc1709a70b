using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.ProductStructure;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Handles local or networked layout actions, syncing local changes across a session.
    /// </summary>
    public interface ILayoutActionHandler
    {
        /// <summary>
        /// Determines whether an action handler does anything when receiving messages to action. This can determine things as whether it should "Send OR Send and Remove" to its connected backend depending on type (like local client to server calling method, or server passing that same message to host after it received it from a remote client).
        /// </summary>
        /// <param name="isActive"></param>
        void SetActiveState(bool isActive);

        /// <summary>
        /// Applies table mode on or off.
        /// </summary>
        void HandleActionTableMode(bool isOn);

        /// <summary>
        /// Handles requests to add a component to a loaded layout.
        /// </summary>
        /// <returns> Note: a task requires an async method, so use async and return.</returns>
        /// <param name="instanceId"></param>
        /// <param name="modelId"></param>
        /// <param name="isComponent"></param>
        Task<bool> ComponentAdd(int instance, Guid modelId, bool isComponent, List<Guid> additiveExperiences);
        
        /// <summary>
        /// Handles add of a sub-component to a MeshNode (often for attaching an additional broken-out model at runtime)
        /// </summary>
        /// <param name="sceneryInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="meshName"></param>
        void SceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName);

        /// <summary>
        /// Handles add of a sub-component (likely experimental as likely temporary) to a top-level parent model by corresponding instance and path for hierarchy-searching to invoke positional modifier-interface functionality
        /// </summary>
        /// <param name="rootInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="path"></param>
        void SubComponentAdd(int rootInstance, int componentInstance, string meshName);
        /// <summary>
        /// Handles requests to remove a component from a loaded layout.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="isComponent"></param>
        void ComponentRemove(int instance, bool isComponent);

        /// <summary>
        /// Handles requests to transform a component in a loaded layout.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        void ComponentTransform(int instance, Vector3 position, Vector3 rotation, bool isAnimating = true);
        /// <summary>
        /// The points describe one sealer line for the instance.
        /// </summary>
        void SealerGunLine(int instanceId, Vector3[] points);
        void EraseSealerLines();
        void EraseSealerLine(int instance);
        void ComponentLock(int instance);
        void ComponentUnlock(int instance);
        /// <summary>
        /// Sets the position, rotation and scale of the container that holds the components.
        /// </summary>
        void ComponentContainerTransform(Vector3 position, Vector3 rotation, Vector3 scale);

        /// <summary>
        /// Handles requests to set auto-dimensions for a component in a loaded layout.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="properties"></param>
        void AutoDimension(int instance, Vector3 properties, Vector3 pointA, Vector3 pointB);

        /// <summary>
        /// Handles requests to set the missing bounds for a component in a loaded layout.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="vectorValue"></param>
        void MissingComponentBounds(int instance, Vector3 vectorValue);

        /// <summary>
        /// Handles requests to ungroup a component's MeshNodes into a MeshNode parent using the node's name who will have similarly-named MeshNodes for all categorically-grouped children of the first instance found with a matching parent
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="nodeName"></param>
        void UngroupComponent(int instance, string nodeName);

        /// <summary>
        /// Handles requests to ungroup a component's MeshNodes into a MeshNode parent using the node's name who will have similarly-named MeshNodes for all categorically-grouped children of the first instance found with a matching parent for undo actions
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="nodeName"></param>
        void UngroupComponentUndo(int instance, string nodeName);

        /// <summary>
        /// Handles requests for a component to use a posed model (Solrelia, jack) as its mesh asset
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="path"></param>
        void PoseableComponentAdd(int instance, string poseableModelName);

        /// <summary>
        /// Handles requests for a component with a posed-model to change its pose index
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="poseIndex"></param>
        void PoseablePoseChange(int instance, int poseIndex);
        /// <summary>
        /// Only one point in every readOneInEvery is loaded.
        /// </summary>
        void PointCloudAdd(int instanceId, Guid id, uint readOneInEvery);
        void PointCloudRemove(int instanceId);

        /// <summary>
        /// Handles requests for slicing a component
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="outputId"></param>
        /// <param name="baseModelId"></param>
        Task SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent);

        /// <summary>
        /// Handles requests to group a component's MeshNodes into a MeshNode with a name assigned by categoryId
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="groupIndex"></param>
        /// <param name="colour"></param>
        void GroupingComponent(int instance, int groupIndex, Vector3 colour);

        /// <summary>
        /// Selects the Cintoo project by its id.
        /// </summary>
        void SetCintooProject(string cintooProjectID);
    }
}
