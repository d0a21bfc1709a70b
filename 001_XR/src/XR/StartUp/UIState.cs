namespace XR.StartUp
{
    /// <summary>
    /// StartUI transitions between substates depending on value of uiState. Used in StartUI.SetUiState()
    /// </summary>
    public enum UIState
    {
        /// <summary>
        /// StartUp is 0, so it is the default state.
        /// </summary>
        StartUp = 0,
        MultiUserLobby = 1
    }
}
