/*
 * Serializable record that pairs a shape name and type with its prefab and sprite.
 */
using System;
using UnityEngine;

namespace Tallafen.Guides
{
    [Serializable]
    public class Shape
    {
        public string Name;
        public ShapeType Type;
        public GameObject Prefab;
        public Sprite Sprite;
    }
}
