/*
 * Tags each undo action sent between headsets. Every value is explicit and goes on the wire, so
 * changing an existing number would make peers decode actions differently.
 */
namespace XR.MultiUserClient
{
    /// <summary>
    /// UndoActionType enumeration is used when encoding (ENC_UndoActions.cs and DEC_UndoActions.cs) and decoding (ClientServer.cs) undo action data between headsets
    /// </summary>
    public enum UndoActionType
    {
        /// <summary>
        /// None is 0, which is what an unset value reads as.
        /// </summary>
        None = 0,
        Add = 1,
        AddPosed = 2,
        Delete = 3,
        DeletePosed = 4,
        Lock = 5,
        Unlock = 6,
        Group = 7,
        Ungroup = 8,
        Move = 9,
        MoveMulti = 10,
        MoveScenery = 11,
        MultiModelMove = 12,
        /// <summary>
        /// Undo, Redo and UndoAll are themselves action types, sent like any other action.
        /// </summary>
        Undo = 13,
        Redo = 14,
        UndoAll = 15,
        /// <summary>
        /// Values from 16 on follow UndoAll rather than sitting next to their related types;
        /// AddPointCloud, for example, is not beside Add.
        /// </summary>
        AddPointCloud = 16,
        DeletePointCloud = 17,
        VisualisationDrop = 18,
        VisualisationFullScale = 19,
        VisualisationManipulate = 20,
        VisualisationMove = 21,
        VisualisationReset = 22,
        VisualisationResetPosition = 23,
        VisualisationResetRotation = 24,
        VisualisationResetScale = 25,
        VisualisationRevolve = 26,
        VisualisationRotate = 27,
        VisualisationScale = 28,
        VisualisationTranslate = 29,
        VisualisationView = 30,
        /// <summary>
        /// Each delete value is its add value plus 4; MeasureAddPointToPoint is 31 and
        /// MeasureDeletePointToPoint is 35.
        /// </summary>
        MeasureAddPointToPoint = 31,
        MeasureAddOffset = 32,
        MeasureAddPointToFloor = 33,
        MeasureAddPosition = 34,
        MeasureDeletePointToPoint = 35,
        MeasureDeleteOffset = 36,
        MeasureDeletePointToFloor = 37,
        MeasureDeletePosition = 38,
        MeasureDeleteAll = 39,
        MaterialChange = 40,
        MaterialResetAll = 41,
        OutlineToggle = 42,
        OutlineGroupToggle = 43,
        OutlineColour = 44,
        OutlineGroupColour = 45,
        HideAction = 46,
        ShowAction = 47,
        ShowAllAction = 48,
        ToolLineAdd = 49,
        ToolLineErase = 50,
        ToolLineEraseAll = 51,
        /// <summary>
        /// Align is the highest value, 52, although IUndoActionListener declares it next to
        /// MultiModelMove.
        /// </summary>
        Align = 52
    }
}
