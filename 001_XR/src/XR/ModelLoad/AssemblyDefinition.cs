using System.Collections.Generic;

namespace XR.ModelLoad
{
    /// <summary>
    /// The product structure the loader built, keyed by the (unique) names of the node objects.
    /// </summary>
    public class AssemblyDefinition : IAssemblyDefinition
    {
        private readonly Dictionary<string, string[]> _children = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> _instanceNames = new Dictionary<string, string>();

        public AssemblyDefinition(string rootName)
        {
            RootName = rootName;
        }

        public string RootName { get; }

        public int NodeCount => _instanceNames.Count;

        public void AddNode(string name, string instanceName, string[] childNames)
        {
            _instanceNames[name] = instanceName;
            _children[name] = childNames;
            // The structure is walked by instance name below the root, so children are found under
            // either name.
            _children[instanceName] = childNames;
        }

        public string GetInstanceName(string name)
        {
            return name != null && _instanceNames.TryGetValue(name, out string instanceName) ? instanceName : name;
        }

        public bool HasChildren(string name)
        {
            return name != null && _children.TryGetValue(name, out string[] children) && children.Length > 0;
        }

        public string[] GetInstances(string name)
        {
            return name != null && _children.TryGetValue(name, out string[] children) ? (string[])children.Clone() : new string[0];
        }
    }
}
