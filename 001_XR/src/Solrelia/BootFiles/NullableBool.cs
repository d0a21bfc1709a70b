namespace Solrelia.BootFiles
{
    /// <summary>
    /// A configuration file value that may be true, false or not given at all (NotSet), in which
    /// case the current preference is left alone.
    /// </summary>
    public enum NullableBool
    {
        NotSet,
        True,
        False
    }
}
