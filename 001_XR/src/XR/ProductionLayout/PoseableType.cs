namespace XR.ProductionLayout
{
    /// <summary>
    /// Solrelia is 0, so it is the default posed type.
    /// </summary>
    public enum PoseableType
    {
        Solrelia = 0,
        Jack = 1
    }
}
