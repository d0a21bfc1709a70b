using UnityEngine;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Manipulatable object interface, representing the minimum properties and transform handling implementation to expose when a manipulation visitor wants to perform transforms on objects
    /// </summary>
    public interface IManipulatable
    {
        /// <summary>
        /// Root Transform object as reference
        /// </summary>
        Transform Transform { get; }

        /// <summary>
        /// Current bounds of manipulatable object, including the effects of x/y/z scaling on the current object
        /// </summary>
        Vector3 Bounds { get; }
        
        /// <summary>
        /// World-space centre of the bounds which encompass the manipulatable object
        /// </summary>
        Vector3 WorldCentre { get; }

        /// <summary>
        /// Flagged to invoke manipulation prep for a manipulatable object or collection of objects
        /// </summary>
        void ManipulationStart(bool ignoreUndo = false);

        /// <summary>
        /// Flagged to end manipulation and invoke required methods after manipulation of an object or collection of objects is complete
        /// </summary>
        void ManipulationEnd();

        /// <summary>
        /// Bounds defined by mesh filters/renderers of the object prior to any Ninja Renderer 3 manipulation heirarchy transformations being applied.
        /// </summary>
        Vector3 OriginalBounds { get; }

        /// <summary>
        /// Offset of the original "Renderer centre" from the base inspector transform of the object 
        /// </summary>
        Vector3 OriginalBoundsCentreOffset { get; }

        /// <summary>
        /// Rotation which defined the models' original 'UP' transform (potentially different for CAD files)
        /// /// </summary>
        Quaternion RotationUp { get; }
    }
}
