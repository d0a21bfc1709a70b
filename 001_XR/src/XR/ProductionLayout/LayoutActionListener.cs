using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Shared base of ILayoutActionListener.
    /// </summary>
    public interface ILayoutActionListenerBase
    {
        /// <summary>
        /// Flagged as true when backend still processing layout actions
        /// </summary>
        bool IsProcessingState { get; }

        /// <summary>
        /// Sets reference local or network action handler referenced by an ActionListener. Must be set before listener can be processed properly
        /// </summary>
        /// <param name="handler"></param>
        void SetActionHandler(ILayoutActionHandler handler);

        /// <summary>
        /// Turns table view on or off for the layout.
        /// </summary>
        void TableView(bool isOn);

        /// <summary>
        /// Requests component addition to an active layout experience.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="modelId"></param>
        /// <param name="isComponent"></param>
        void ComponentAdd(int instanceId, Guid modelId, bool isComponent, List<Guid> additiveExperiences = null);

        /// <summary>
        /// Requests addition of a sub-component to an existing MeshNode (often for attaching an additional broken-out model at runtime)
        /// </summary>
        /// <param name="sceneryInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="path"></param>
        void SceneryComponentAdd(int sceneryInstance, int componentInstance, string path);

        /// <summary>
        /// Requests addition of a sub-component (likely experimental as likely temporary) to a top-level parent model by corresponding instance and path for hierarchy-searching to invoke positional modifier-interface functionality
        /// </summary>
        /// <param name="sceneryInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="path"></param>
        void SubComponentAdd(int sceneryInstance, int componentInstance, string path);

        /// <summary>
        /// Requests removal of a component from an active layout experience.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="isComponent"></param>
        void ComponentRemove(int instanceId, bool isComponent);

        /// <summary>
        /// Requests transformation of a component in an active layout experience.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation);
        void ComponentLock(int instanceId);
        void ComponentUnlock(int instanceId);
        /// <summary>
        /// The points describe one sealer line for the instance.
        /// </summary>
        void SealerGunLine(int instanceId, Vector3[] points);
        void EraseSealerLines();
        void EraseSealerLine(int instanceId);
        /// <summary>
        /// Requests setting of a component's auto-dimensions in an active layout experience.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="index"></param>
        /// <param name="isOn"></param>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        void AutoDimension(int instanceId, int index, bool isOn, Vector3 pointA, Vector3 pointB);

        /// <summary>
        /// Requests setting of a component's missing bounds in an active layout experience.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="bounds"></param>
        void MissingComponentBounds(int instanceId, Vector3 bounds);

        /// <summary>
        /// Requests ungrouping of a component's MeshNodes into MeshNode parent using the category name of the child MeshNodes
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="nodeName"></param>
        void UngroupComponent(int instanceId, string nodeName);

        /// <summary>
        /// Requests ungrouping of a component's MeshNodes into MeshNode parent using the category name of the child MeshNodes for an undo action
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="nodeName"></param>
        void UngroupComponentUndo(int instanceId, string nodeName);

        /// <summary>
        /// Requests swap of a component from a solrelia list
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="posedModelName"></param>
        void PosedComponentAdd(int instanceId, string posedModelName);

        /// <summary>
        /// Requests change of pose of a component who already has at least 1 pose available
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="poseIndex"></param>
        void PoseablePoseChange(int instanceId, int poseIndex);

        /// <summary>
        /// Requests slice of a component
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="outputId"></param>
        /// <param name="baseModelId"></param>
        /// <param name="isComponent"></param>
        void SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent);
        /// <summary>
        /// isInstanceLoad tells whether the checklist is loaded for an instance.
        /// </summary>
        void ChecklistLoad(bool isInstanceLoad, string checklistID);
        void ChecklistStepChanged(int stepIndex);
        /// <summary>
        /// The modification type is a plain int, so both sides must agree on its numbering.
        /// </summary>
        void ChecklistStepModify(int stepIndex, int modificationType, string modificationContent);
        
        /// <summary>
        /// Requests grouping of a component's MeshNodes into a new categorically-grouped MeshNode parent using the categoryId argument
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="groupId"></param>
        /// <param name="colour"></param>
        void GroupComponent(int instanceId, int groupId, Vector3 colour);

        /// <summary>
        /// The modified time is passed as a string, not as a DateTime.
        /// </summary>
        void UpdateLayoutSaveInfo(string experienceName, string experienceID, string lastModifiedDateTime, bool hasBeenSaved);
    }

    /// <summary>
    /// Adds point-cloud and Cintoo project actions on top of the base listener.
    /// </summary>
    public interface ILayoutActionListener : ILayoutActionListenerBase
    {
        /// <summary>
        /// Also declared on the base interface, so one implementation satisfies both.
        /// </summary>
        void EraseSealerLine(int instanceId);
        /// <summary>
        /// Only one point in every readOneInEveryX is loaded.
        /// </summary>
        void PointCloudAdd(int instanceId, Guid id, uint readOneInEveryX);
        void PointCloudRemove(int instanceId);
        void OpenCintooProject(string cintooProjectID);
        void CloseCintooProject();
    }
}
