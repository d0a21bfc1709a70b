namespace XR.ModelLoad
{
    /// <summary>
    /// The product structure of a loaded model: the root node's name and, for each node, its
    /// instance name and the names of its child nodes in order. Node names are the names of the
    /// loaded GameObjects.
    /// </summary>
    public interface IAssemblyDefinition
    {
        string RootName { get; }

        /// <summary>
        /// The instance name of the named node; a name the definition does not know (e.g. a mesh
        /// object) is its own instance name.
        /// </summary>
        string GetInstanceName(string name);

        bool HasChildren(string name);

        /// <summary>
        /// The names of the node's children in order, or an empty array.
        /// </summary>
        string[] GetInstances(string name);
    }
}
