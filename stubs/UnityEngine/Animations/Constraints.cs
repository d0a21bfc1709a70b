// Stand-in for Unity's UnityEngine.Animations.ParentConstraint and ConstraintSource: an active constraint moves
// its object to follow the weighted sources' poses each frame (after LateUpdate, before the frame would be
// drawn), blending with the rest pose when the weights add up to less than 1; the rest pose is the local pose
// the object had when the constraint was added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    [Serializable]
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public sealed class ParentConstraint : Behaviour
    {
        static readonly List<ParentConstraint> s_Live = new List<ParentConstraint>();
        // Serialized as in Unity, so Instantiate copies a constraint's sources and settings.
        [SerializeField] List<ConstraintSource> m_Sources = new List<ConstraintSource>();
        [SerializeField] bool m_Active;
        [SerializeField] Vector3 m_TranslationAtRest;
        [SerializeField] Vector3 m_RotationAtRest;

        static ParentConstraint() { Application.BeforeRenderInternal += EvaluateAll; }

        public ParentConstraint()
        {
            if (transform != null)
            {
                translationAtRest = transform.localPosition;
                rotationAtRest = transform.localEulerAngles;
            }
            lock (s_Live) s_Live.Add(this);
        }

        public bool constraintActive { get => m_Active; set => m_Active = value; }
        public Vector3 translationAtRest { get => m_TranslationAtRest; set => m_TranslationAtRest = value; }
        public Vector3 rotationAtRest { get => m_RotationAtRest; set => m_RotationAtRest = value; }
        public int sourceCount => m_Sources.Count;

        public int AddSource(ConstraintSource source)
        {
            m_Sources.Add(source);
            return m_Sources.Count - 1;
        }

        public void SetSource(int index, ConstraintSource source)
        {
            if (index < 0 || index >= m_Sources.Count) throw new ArgumentOutOfRangeException(nameof(index), "Constraint source index is out of range.");
            m_Sources[index] = source;
        }

        static void EvaluateAll()
        {
            ParentConstraint[] live;
            lock (s_Live)
            {
                s_Live.RemoveAll(c => c.m_Destroyed);
                live = s_Live.ToArray();
            }
            foreach (var c in live)
                if (c.constraintActive && c.isActiveAndEnabled) c.Evaluate();
        }

        void Evaluate()
        {
            float total = 0f;
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            foreach (var source in m_Sources)
            {
                if (source.sourceTransform == null || source.weight <= 0f) continue;
                total += source.weight;
                position += source.sourceTransform.position * source.weight;
                rotation = total == source.weight ? source.sourceTransform.rotation : Quaternion.Slerp(rotation, source.sourceTransform.rotation, source.weight / total);
            }
            if (total <= 0f) return;
            position /= total;
            var parent = transform.parent;
            Vector3 restPosition = parent != null ? parent.TransformPoint(translationAtRest) : translationAtRest;
            Quaternion restRotation = (parent != null ? parent.rotation : Quaternion.identity) * Quaternion.Euler(rotationAtRest);
            float blend = Math.Min(total, 1f);
            transform.SetPositionAndRotation(Vector3.Lerp(restPosition, position, blend), Quaternion.Slerp(restRotation, rotation, blend));
        }
    }
}
