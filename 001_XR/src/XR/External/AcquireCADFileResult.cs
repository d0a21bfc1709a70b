namespace XR.External
{
    /// <summary>
    /// Result of acquiring a single CAD file.
    /// </summary>
    public class AcquireCADFileResult
    {
        public readonly CADFile CADFile;

        public readonly string Error;

        /// <summary>
        /// The CAD file may come with an error; the single-string constructor leaves CADFile null.
        /// </summary>
        public AcquireCADFileResult(CADFile cadFile, string error = null)
        {
            CADFile = cadFile;
            Error = error;
        }

        public AcquireCADFileResult(string error)
        {
            Error = error;
        }
    }
}
