/*
 * Pairs a Transform with its TransformConstraints for constraint-aware code.
 */
using UnityEngine;

public interface IConstrainable
{
    TransformConstraints Constraints { get; }
    Transform Transform { get; }
}
