namespace XRServer
{
    /// <summary>
    /// The action ids of layout actions (the third argument of the layout RPCs). The numbers are
    /// those the layout behaviour sends: the members it names here and the plain numbers it also
    /// uses (0 table view, 1 add component, 2 remove component, 9 auto dimension, 10 missing
    /// component bounds) must not collide.
    /// </summary>
    public enum LayoutAction
    {
        TransformComponent = 3,
        AddSceneryComponent = 4,
        LockComponent = 5,
        UnlockComponent = 6,
        AddSubComponent = 7,
        LayoutSaveInfo = 8,
        UngroupComponent = 11,
        UngroupComponentUndo = 12,
        AddPoseableComponent = 13,
        PoseChangePoseableComponent = 14,
        ChecklistLoad = 15,
        ChecklistStepChange = 16,
        ChecklistStepModify = 17,
        GroupComponent = 18,
        SealerGunLine = 19,
        EraseSealerLines = 20,
        AddSliceComponent = 21,
        EraseSealerLine = 22,
        AddPointCloud = 23,
        RemovePointCloud = 24,
        CintooComponent = 25
    }
}
