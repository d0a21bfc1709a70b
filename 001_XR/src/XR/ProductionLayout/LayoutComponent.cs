using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.ProductionLayout
{
    /// <summary>
    /// XmlInclude lets the serializer read and write these subclasses where a LayoutComponent is
    /// expected.
    /// </summary>
    [XmlInclude(typeof(LayoutComponentPoseable))]
    [XmlInclude(typeof(LayoutComponentSliceFile))]
    [XmlInclude(typeof(LayoutComponentPointCloud))]
    public class LayoutComponent
    {
        public String Name;
        public Int32 InstanceID;
        public ComponentType Type;
        public String Class;
        /// <summary>
        /// Positions and orientation are stored as delimited float strings and parsed on demand.
        /// </summary>
        public String GlobalPosition;
        public String Position;
        public String Orientation;
        public ComponentStatus Status;
        public String Station;
        public Guid GUID;
        public string UniqueOccurrenceID;
        public List<Guid> AdditiveExperiences; // Used for layering - this modle is an addition to an experience already loaded
        public List<DisassembledSceneryStruct> DisassembledSceneryParts; //populated only when disassembling a scenery structure

        /// <summary>
        /// Returns identity for a missing orientation or one without exactly nine floats.
        /// </summary>
        public Quaternion Rotation()
        {
            if(!string.IsNullOrEmpty(Orientation))
            {
                // Floats 0 to 2 are ignored; 3 to 5 give the up vector and 6 to 8 the forward
                // vector.
                float[] orientationFloats = Orientation.ToFloats();
                if(orientationFloats.Length == 9)
                {
                    // Stored as two normals in facing and up
                    return Quaternion.LookRotation(new Vector3(orientationFloats[6], orientationFloats[7], orientationFloats[8]), // Forward
                        new Vector3(orientationFloats[3], orientationFloats[4], orientationFloats[5])); // Up
                }
            }

            return Quaternion.identity;
        }


    }
}
