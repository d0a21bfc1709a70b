/*
 * Receives undo and redo actions from the network and applies them locally, with SetActionHandler
 * attaching the IUndoActionHandler that sends them. Transform actions carry both the undo state
 * and the redo state, so either direction can be applied from the one call. Measure methods cover
 * both the MeasureAdd and the MeasureDelete values of UndoActionType through their isAdd flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.Measurement;

namespace XR.MultiUserClient
{
    public interface IUndoActionListener
    {
        void SetActionHandler(IUndoActionHandler handler);
        /// <summary>
        /// Add and Delete take identical arguments, so one recorded placement can be replayed in
        /// either direction.
        /// </summary>
        void Add(
            int instanceID,
            Guid modelGuid,
            Vector3 position,
            Quaternion rotation,
            bool isComponent,
            List<Guid> additiveExperiences
        );
        /// <summary>
        /// Posed variants identify the model by poseable name instead of a Guid and have no
        /// additive experience list.
        /// </summary>
        void AddPosed(
           int instanceID,
           string poseableName,
           Vector3 position,
           Quaternion rotation,
           bool isComponent
       );
        /// <summary>
        /// A point-cloud add carries the instance id, source id and readOneInEvery value, but no
        /// transform.
        /// </summary>
        void AddPointCloud(
            int instanceId,
            Guid id,
            uint readOneInEvery
        );
        void Delete(
           int instanceID,
           Guid modelGuid,
           Vector3 position,
           Quaternion rotation,
           bool isComponent,
           List<Guid> additiveExperiences
        );
        void DeletePosed(
            int instanceID,
            string poseableName,
            Vector3 position,
            Quaternion rotation,
            bool isComponent
        );
        void Lock(int instanceID);
        void Unlock(int instanceID);
        /// <summary>
        /// Group passes both the previous and the new group index, so either side of the change can
        /// be restored.
        /// </summary>
        void Group(int instanceID, int previousGroupIndex, int newGroupIndex);
        void Ungroup(int instanceID, string nodeName);
        void Move(
            int instanceID,
            Vector3 undoPosition,
            Quaternion undoRotation,
            Vector3 redoPosition,
            Quaternion redoRotation
        );
        /// <summary>
        /// MoveMulti holds several poses for one instance, and count is the shared length of all
        /// four arrays; with count 3, each array has three entries.
        /// </summary>
        void MoveMulti(
            int instanceID,
            int count,
            Vector3[] undoPositions,
            Quaternion[] undoRotations,
            Vector3[] redoPositions,
            Quaternion[] redoRotations
        );
        void MoveScenery(
            string sceneryPath,
            Vector3 undoPosition,
            Quaternion undoRotation,
            Vector3 redoPosition,
            Quaternion redoRotation
        );
        /// <summary>
        /// Here instanceIDs[i] pairs with the i-th entry of each pose array, and count is their
        /// common length; Align uses the same layout.
        /// </summary>
        void MultiModelMove(
            int count,
            int[] instanceIDs,
            Vector3[] undoPositions,
            Quaternion[] undoRotations,
            Vector3[] redoPositions,
            Quaternion[] redoRotations
        );
        void Align(
            int count,
            int[] instanceIDs,
            Vector3[] undoPositions,
            Quaternion[] undoRotations,
            Vector3[] redoPositions,
            Quaternion[] redoRotations
        );
        /// <summary>
        /// Visualisation actions apply to the whole visualisation, not to one instance, so none of
        /// them takes an instance id.
        /// </summary>
        void VisualisationDrop(Vector3 undoPosition, Vector3 redoPosition);
        void VisualisationFullScale(float undoScale, float redoScale);
        /// <summary>
        /// Scale is a single float, so visualisation scaling is uniform.
        /// </summary>
        void VisualisationManipulate(
            Vector3 undoPosition,
            Quaternion undoRotation,
            float undoScale,
            Vector3 redoPosition,
            Quaternion redoRotation,
            float redoScale
        );
        void VisualisationMove(Vector3 undoPosition, Vector3 redoPosition);
        void VisualisationReset(
            Vector3 undoPosition,
            Quaternion undoRotation,
            float undoScale,
            Vector3 redoPosition,
            Quaternion redoRotation,
            float redoScale
        );
        void VisualisationResetPosition(Vector3 undoPosition, Vector3 redoPosition);
        /// <summary>
        /// Unlike the other visualisation actions, reset-rotation sends its rotations as Vector3
        /// rather than Quaternion.
        /// </summary>
        void VisualisationResetRotation(Vector3 undoRotation, Vector3 redoRotation);
        void VisualisationResetScale(float undoScale, float redoScale);
        /// <summary>
        /// Revolve and Translate add an int axis alongside their undo and redo values.
        /// </summary>
        void VisualisationRevolve(
            Vector3 undoPosition,
            Quaternion undoRotation,
            Vector3 redoPosition,
            Quaternion redoRotation,
            int axis
        );
        void VisualisationRotate(
            Vector3 undoPosition,
            Quaternion undoRotation,
            Vector3 redoPosition,
            Quaternion redoRotation
        );
        void VisualisationScale(float undoScale, float redoScale);
        void VisualisationTranslate(Vector3 undoPosition, Vector3 redoPosition, int axis);
        /// <summary>
        /// View changes carry only the two rotations plus an int view selector.
        /// </summary>
        void VisualisationView(Quaternion undoRotation, Quaternion redoRotation, int view);
        /// <summary>
        /// isAdd chooses between the add and delete forms of the same ruler, so one signature
        /// serves both action types.
        /// </summary>
        void MeasurePointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB, bool isAdd);
        void MeasureOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB, bool isAdd);
        void MeasurePointToFloor(int instanceId, string mesh, Vector3 point, bool isAdd);
        void MeasurePosition(int instanceId, string mesh, Vector3 point, bool isAdd);
        /// <summary>
        /// Deleting all rulers sends every ruler's RulerDataStruct, so the full set travels with
        /// the action.
        /// </summary>
        void MeasureDeleteAll(RulerDataStruct[] rulerData);
        /// <summary>
        /// Material data travels as a string, and the selection mode as an int rather than a
        /// MaterialSelectionMode.
        /// </summary>
        void MaterialChange(string pathName, string materialData, int mode);
        /// <summary>
        /// Reset-all sends one (path, type) tuple for each material that was reset.
        /// </summary>
        void MaterialResetAll((string path, string type)[] resetMaterialData);
        void OutlineToggle(int instanceId, string pathName, bool isOn, string nodeName);
        /// <summary>
        /// Colour actions carry both colour property strings, redo before undo; the group variant
        /// does the same.
        /// </summary>
        void OutlineColour(int instanceId, string pathName, string redoColourProperties, string undoColourProperties, string nodeName);
        void OutlineGroupToggle(Guid modelId, bool isOn, string groupName);
        void OutlineGroupColour(Guid modelId, string redoColourProperties, string undoColourProperties, string groupName);
        void Hide(string instanceName, string displayName);
        void Show(string instanceName, string displayName);
        /// <summary>
        /// ShowAll lists the component names that were hidden, so that set travels with the action.
        /// </summary>
        void ShowAll(string[] hiddenComponentNames);
        /// <summary>
        /// A line is an array of segments, and each segment is a Vector3 array.
        /// </summary>
        void ToolLineAdd(int instanceId, Vector3[][] encodedSegments);
        void ToolLineErase(int instanceId, Vector3[][] encodedSegments);
        /// <summary>
        /// EraseAll bundles each erased line's instance id with that line's segments.
        /// </summary>
        void ToolLineEraseAll((int instanceId, Vector3[][] encodedSegments)[] encodedLines);
        /// <summary>
        /// Undo, Redo and UndoAll carry no payload.
        /// </summary>
        void Undo();
        void Redo();
        void UndoAll();
    }
}
