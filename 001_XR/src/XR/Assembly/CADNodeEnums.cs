namespace XR.Assembly
{
	/// <summary>
	/// Determines the role of the Node in the Assembly hierarchy. In general,
	/// Part Nodes are used to group Leaf nodes together, while Leaves define the properties of the
	/// visible part of this CAD file.
	/// </summary>
	public enum NodeType
	{
		/// <summary>
		/// Part groups child nodes, and Leaf holds the visible geometry.
		/// </summary>
		Part,
		Leaf
	}

	/// <summary>
	/// The current visual state of the Node as entirely hidden, having some hidden and some visible child nodes, or entirely visible.
	/// </summary>
	public enum VisualState
	{
		/// <summary>
		/// SomeChildrenVisible is only meaningful for nodes with children.
		/// </summary>
		Hidden,
		SomeChildrenVisible,
		Visible
	}
}
