namespace XR.UI
{
    /// <summary>
    /// Flags to indicate which buttons a dialog box will have - can be used in any of the Dialog() methods directly or alongside an ulterior function call on the DialogService class 
    /// </summary>
    [System.Flags]
    public enum EDialogButtons
    {
        /// <summary>
        /// Flags enum: buttons combine with OR, e.g. YesCancel = 1 | 4 = 5, and All = 7.
        /// </summary>
        None = 0,
        Yes = 1,
        No = 2,
        YesNo = Yes | No,
        Cancel = 4,
        YesCancel = Yes | Cancel,
        NoCancel = No | Cancel,
        All = Yes | No | Cancel
    }
}
