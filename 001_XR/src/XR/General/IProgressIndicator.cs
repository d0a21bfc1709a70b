using System;

namespace XR.General
{
    /// <summary>
    /// Activities which have the potential to cause a non-negligible delay should implement this interface as a means of submitting info and feedback which will be parsed and displayed accordingly.
    /// </summary>
    public interface IProgressIndicator
    {
        string Message { get; }

        /// <summary>
        /// Cancel callback is optional; a null callback presumably means the shown activity offers
        /// no cancel action.
        /// </summary>
        void ShowProgress(string message, Action cancelCallback = null, bool forceActiveRecursively = true);

        /// <summary>
        /// The value is a float progress amount; the flag makes the indicator activate its
        /// hierarchy by default.
        /// </summary>
        void SetProgress(float value, bool forceActiveRecursively = true);
    }
}
