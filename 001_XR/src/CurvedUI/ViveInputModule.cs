/*
 * Defines two event delegate shapes and the argument struct passed with input events: controller
 * index, button pressure and touchpad axis.
 */
using System;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CurvedUI
{
    /// <summary>
    /// Delegate used for standard output events
    /// </summary>
    public delegate void ViveEvent(object sender);

    public delegate void ViveInputEvent(object sender, ViveInputArgs e);

    public struct ViveInputArgs
    {
        public uint controllerIndex;
        public float buttonPressure;
        public Vector2 touchpadAxis;
    }
}
