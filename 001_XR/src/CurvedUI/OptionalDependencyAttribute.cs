using System; //enum attribute for optional method dependencies
using System.Collections.Generic;              //Lists, Dictionaries
using UnityEngine;                          //Unity
using UnityEngine.EventSystems;             //Event system, interfaces

using UnityEngine.SceneManagement;

using CurvedUI;
using UnityEngine.UI;


/// <summary>
/// All scripts are name CurvedUI to assure no conflicts with your existing scripts.
/// </summary>
/// 
namespace CurvedUI
{
    /// <summary>
    /// This class is a helper attribute that indicates that a CurvedUI dependency is not always enabled. 
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_CCU")]
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class OptionalDependencyAttribute : Attribute
    {
        /// <summary>
        /// Allowed only on assemblies and repeatable. Because of the Conditional attribute, uses
        /// are kept in metadata only when UNITY_CCU is defined.
        /// </summary>
        public string dependentClass;
        public string define;

        public OptionalDependencyAttribute(string dependentClass, string define)
        {
            this.dependentClass = dependentClass;
            this.define = define;
        }
    }
}
