namespace XR.ProductionLayout
{
    /// <summary>
    /// Custom local data struct devised for matching model names/paths with pre-existing instanceIDs from manually assembled layouts (moved to table) for later loading of files from memory cache
    /// </summary>
    [System.Serializable]
    public struct DisassembledSceneryStruct
    {
        /// <summary>
        /// Position and Orientation are kept as strings and must be parsed before use.
        /// </summary>
        public string Name;
        public int InstanceID;
        public string Position;
        public string Orientation;
    }
}
