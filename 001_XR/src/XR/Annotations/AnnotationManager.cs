/*
 * A singleton component that spawns one annotation prefab per snapshot annotation under the
 * assembly's child root and destroys them all on Clear. Start fetches that parent from
 * AssemblyManager, and the camera-based Create overload dereferences it, so that overload needs
 * Start to have run first. The distance overload places every annotation it is given. The camera
 * overload first activates the parent and spawns only annotations that have an anchor. Every
 * spawned instance is tracked so Clear and OnDestroy can tear it down.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.SnapshotSequence;
using XR.Utility;

namespace XR.Annotations
    {
    /// <summary>
    /// Handles annotation objects in the scene
    /// </summary>
    public class AnnotationManager : MonoBehaviour
        {
        [SerializeField] AnnotationViewModel _annotationPrefab;
        readonly List<AnnotationViewModel> _annotations = new List<AnnotationViewModel>();

        static AnnotationManager _instance;

        Transform _parent;

        public static AnnotationManager Instance => _instance;

        public void Create(IMeshNodeLookup manager, SnapshotAnnotation[] annotations, float distance)
            {
            for (int i = 0; i < annotations.Length; i++)
                {
                AnnotationViewModel annotation = Instantiate(_annotationPrefab, _parent, false);
                annotation.Initialise(manager, annotations[i], distance);
                _annotations.Add(annotation);
                }
            }

        public void Create(IMeshNodeLookup manager, SnapshotAnnotation[] annotations, ISnapshotCamera camera)
            {
            if (!_parent.gameObject.activeInHierarchy)
                {
                _parent.gameObject.EnsureActive();
                }
            
            for (int i = 0; i < annotations.Length; i++)
                {
                // An annotation with an empty anchor, from neither its Anchor attribute nor any
                // association, is skipped by this overload.
                if (!string.IsNullOrEmpty(annotations[i].GetAnchorPositionValue()))
                    {
                    // In-scene
                    AnnotationViewModel annotation = Instantiate(_annotationPrefab, _parent, false);
                    annotation.Initialise(manager, annotations[i], camera);
                    _annotations.Add(annotation);
                    }
                }
            }

        public void Clear()
            {
            foreach (AnnotationViewModel annotation in _annotations)
                {
                // Unity's overloaded != treats destroyed objects as null, so entries already
                // destroyed elsewhere are skipped.
                if (annotation != null && annotation.gameObject != null)
                    {
                    Destroy(annotation.gameObject);
                    }
                }

            _annotations.Clear();
            }

        // Called by Unity
        void Awake()
            {
            if (_instance == null)
                {
                _instance = this;
                }
            else
                {
                // Only this component is destroyed, not its GameObject, when another instance
                // already holds the singleton.
                Destroy(this);
                }
            }

        void OnDestroy()
            {
            if (_instance == this)
                {
                _instance = null;
                }

            // Spawned annotations are destroyed with the manager, even when this was a rejected
            // duplicate with an empty list.
            Clear();
            }

        void Start()
            {
            // Parenting annotations to the solution root
            _parent = AssemblyManager.Instance.GetChildren;
            }
        }
    }
