/*
 * Gives undo actions the transform of the CAD model that contains the assembly root. The result is
 * cached, and the lookup runs again only when AssemblyManager's root transform becomes a different
 * object.
 */
using XR.Assembly;
using XR.CADModel;
using UnityEngine;

namespace XR.UndoRedo
{
    public static class UndoHelper
    {
        private static Transform _assemblyTransform;
        private static Transform _cadModelTransform;
        
        public static Transform ModelTransform
        {
            get 
            {
                var trans = AssemblyManager.Instance.RootTransform;
                if (trans != _assemblyTransform)
                {
                    _assemblyTransform = trans;
                    // GetComponentInParent searches the root itself first, then its ancestors. The
                    // transform of the CADModelViewModel it finds is what every visualisation
                    // action moves, rotates or scales.
                    _cadModelTransform = _assemblyTransform
                        .GetComponentInParent<CADModelViewModel>()
                        .transform;
                }
                
                return _cadModelTransform;
            }
        }
    }
}
