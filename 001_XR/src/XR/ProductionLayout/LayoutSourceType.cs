namespace XR.ProductionLayout
{
    
    /// <summary>
    /// Describes the source type for a layout which is to be opened
    /// </summary>
    public enum LayoutSourceType
    {
        /// <summary>
        /// A default-initialised value reads as UnknownSource.
        /// </summary>
        UnknownSource = 0,              //!< Unknown source type (default enumeration)
        XRClientSave = 1,               //!< Native experience file format used by Ninja Renderer 3
        ExtractTopLevelUtility = 2,     //!< Primitive source type used within an XML file for identification of mesh nodes and referenced files on disk created from an official Sigma Extraction .exe third-party utility
    }
}
