namespace XR.UndoRedo
{
    /// <summary>
    /// Most undo actions are liked to a specific component. When this component is deleted these undo actions should be removed. 
    /// If a component is deleted then the actions referencing it are rendered unusable
    /// Currently all comment undo actions implement this interface to ensure the undo undo actions are removed when the linked component is removed from the scene
    /// Although although they normally only reference one instance the ManipulationBoxUndoAction may contain more than one instance depending on the 
    /// selection when the manipulation box was checked out, all these undo action will be removed when any of the associated components are deleted
    /// </summary>
    public interface IComponentInstanceReferenceUndoAction
    {
        /// <summary>
        /// Returns true when the action touches the given component; such actions are removed when
        /// that component is deleted.
        /// </summary>
        bool ReferencesComponent(int componentId);
    }
}
