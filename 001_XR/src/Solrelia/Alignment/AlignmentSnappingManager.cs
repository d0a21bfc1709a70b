/*
 * Keeps a registry of alignable objects and switches their plane collision on for all but the
 * object being aligned, then off again. An active flag makes further enable calls return early
 * until DisableAlignment runs. It also exposes the snapping plane and a right-hand transform
 * through the static Instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.Alignment
{
    public class AlignmentSnappingManager : MonoBehaviour
    {
        [SerializeField]
        private GameObject SnappingPlane;

        private Transform RightHand;

        private static AlignmentSnappingManager instance;
        /// <summary>
        /// Set in Awake; the last instance to wake is the one returned.
        /// </summary>
        public static AlignmentSnappingManager Instance { get { return instance; } }
        private void Awake()
        {
            instance = this;
        }

        public GameObject GetSnappingPlane()
        {
            return SnappingPlane;
        }

        /// <summary>
        /// Add allows duplicates, and RemoveAlignableObject removes only the first match.
        /// </summary>
        private List<AlignableObject> alignableObjects = new List<AlignableObject>();

        private bool active = false;

        public void AddAlignableObject(AlignableObject alignableObject)
        {
            alignableObjects.Add(alignableObject);
        }

        public void RemoveAlignableObject(AlignableObject alignableObject)
        {
            for(int i = 0; i < alignableObjects.Count; i++)
            {
                if(alignableObjects[i] == alignableObject)
                {
                    alignableObjects.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Excludes the entry whose own GameObject is the argument; e.g. with three registered and
        /// one aligning, two get plane collision.
        /// </summary>
        public void EnableAlignment(GameObject AligningObject)
        {
            if (active)
                return;

            active = true;

            for (int i = 0; i < alignableObjects.Count; i++)
            {
                if (alignableObjects[i].gameObject != AligningObject)
                {
                    alignableObjects[i].EnablePlaneCollision();
                }
            }
        }

        /// <summary>
        /// The list overload compares each alignable's parent GameObject, not its own, against the
        /// given objects.
        /// </summary>
        public void EnableAlignment(List<GameObject> AligningObjects)
        {
            if (active)
                return;

            active = true;

            for (int i = 0; i < alignableObjects.Count; i++)
            {
                bool isAligningObject = false;
                for(int j = 0; j < AligningObjects.Count; j++)
                {
                    if (alignableObjects[i].transform.parent.gameObject == AligningObjects[j])
                    {
                        isAligningObject = true;
                        break;
                    }
                }

                if(!isAligningObject)
                    alignableObjects[i].EnablePlaneCollision();
            }
        }

        /// <summary>
        /// Turns plane collision off on every registered entry, including those that were excluded.
        /// </summary>
        public void DisableAlignment()
        {
            if (!active)
                return;
            for (int i = 0; i < alignableObjects.Count; i++)
            {
                alignableObjects[i].DisablePlaneCollision();
            }
            active = false;
        }

        /// <summary>
        /// Returns the right-hand transform, or null if none is set.
        /// </summary>
        public Transform GetRightHand()
        {
            if (RightHand)
                return RightHand;
            return null;
        }
    }
}
