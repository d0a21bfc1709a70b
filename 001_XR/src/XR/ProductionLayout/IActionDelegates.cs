using UnityEngine;

namespace XR.ProductionLayout
{
    // Delegates conforming to ILayoutActionHandler interface functions. 

    public delegate void Action<T1, T2, T3, T4, T5>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5);
    /// <summary>
    /// Needed because these assemblies would otherwise clash with System.Action, which has
    /// overloads of the same arity.
    /// </summary>
    public delegate void Action<T1, T2, T3, T4, T5, T6>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6);
}
