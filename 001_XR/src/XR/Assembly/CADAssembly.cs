using XR.ModelLoad;

namespace XR.Assembly
{
    /// <summary>
    /// A multi-part CAD solid, or a single (unwrapped) solid.  In instances
    /// where the number of parts is large, there is a performance reduction at runtime.
    /// 
    /// This class presents a data version of the CAD model, which is created from
    /// the assembly definition at runtime.
    /// </summary>
    public class CADAssembly : BaseCADAssembly
    {
        /// <summary>
        /// Null until SetGuideAssembly is called. Code that uses guide nodes should check for null
        /// first.
        /// </summary>
        public Tallafen.Guides.GuideAssembly GuideAssembly { get; private set; }

        #region Constructor
        public CADAssembly(IAssemblyDefinition assemblyDefinition) : base(assemblyDefinition)
        {
        }
        #endregion Constructor

        #region .Public
        /// <summary>
        /// A guide assembly replaces the original nodes with ones that carry guide assignments.
        /// There is a 1:1 mapping between the nodes provided that the GuideNode and the original
        /// node field in the GuideAssemblyNode classes, but it is important to use the Guide
        /// versions of the nodes in order for states to be applied correctly and icon addition to work.
        /// </summary>
        /// <param name="guideAssembly"></param>
        public void SetGuideAssembly(Tallafen.Guides.GuideAssembly guideAssembly)
        {
            GuideAssembly = guideAssembly;
        }
        #endregion Public
    }
}
