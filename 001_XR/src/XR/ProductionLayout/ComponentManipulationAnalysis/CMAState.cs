namespace XR.ProductionLayout.ComponentManipulationAnalysis
{
    /// <summary>
    /// Current state of the Component Manipulation Analysis. Used to determine functionality.
    /// </summary>
    public enum CMAState
    {
        /// <summary>
        /// These values drive the mode's state machine; keep them in step order.
        /// </summary>
        NotInCMAMode = 0, // is not in CMA mode
        SelectComponent = 1, // User chooses an assembly from the hierarchy panel to start CMA
        SetStartPosition = 2, // User can position the assembly from a start position
        ReadyToMoveToEnd = 3, // Start position set. 
        ManipulatingComponent = 4, // is moving to end position
        ManipulationSuccessfullyComplete = 5, // Skips straight to initial path analysis setup panel or CMA complete panel
        WaitingForPathAnalysisOptionsConfirmation = 6 // paused while the user inputs path analysis options.
    }
}
