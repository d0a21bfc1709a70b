namespace DalriRa
{
    /// <summary>
    /// The data of a workzone node of an open Cintoo project. Tag groups and updatable nodes follow
    /// its visibility through OnWorkzoneVisibilityStateChanged.
    /// </summary>
    public class WorkzoneNodeData : CintooNodeData
    {
        /// <summary>
        /// Raised when the workzone's visibility state changes, with the new state.
        /// </summary>
        public System.Action<MixedToggleStateEnum> OnWorkzoneVisibilityStateChanged;

        public WorkzoneNodeData(string id, string name) : base(CintooNodeType.Workzone, id, name)
        {
            _visibilityState = MixedToggleStateEnum.On;
        }

        public override void SetContentVisibility(MixedToggleStateEnum visibilityState)
        {
            if (_visibilityState == visibilityState)
            {
                return;
            }

            base.SetContentVisibility(visibilityState);
            OnWorkzoneVisibilityStateChanged?.Invoke(visibilityState);
        }

        /// <summary>
        /// Drops every listener, for when the project closes.
        /// </summary>
        public void Clear()
        {
            OnWorkzoneVisibilityStateChanged = null;
        }
    }
}
