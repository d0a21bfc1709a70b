/*
 * Extension methods on Unity transforms for searching, measuring, clearing and describing
 * hierarchies. They cover depth-first search by name, bounds over renderers on the CADModel layer,
 * removing or deactivating children, snapping a direction to the nearest local axis, finding the
 * unit scale of the CAD file a node belongs to, and building a slash-separated path. Some results
 * depend on scene state, because the code reads the AssemblyManager singleton and a named layer.
 */
using UnityEngine;
using AssemblyManager = XR.Assembly.AssemblyManager;
using LayoutModelInstance = XR.ProductionLayout.LayoutModelInstance;
using EAxisDirection = XR_General.EAxisDirection;

namespace XR.Utility
{
     public static class TransformExtensions
     {
          /// <summary>
          /// Depth-first, pre-order search over descendants only, never the transform itself; the
          /// first match in child order wins, and null means no match.
          /// </summary>
          public static Transform FindTransformInDescendants(this Transform transform,
               string transformName)
          {
               foreach (Transform child in transform)
               {
                    if (child.name == transformName)
                    {
                         return child;
                    }
                    else
                    {
                         var found = child.FindTransformInDescendants(transformName);
                         if (found != null)
                         {
                              return found;
                         }
                    }
               }

               return null;
          }

          /// <summary>
          /// GetComponentsInChildren includes the transform's own renderer and skips inactive ones;
          /// if no renderer is on the CADModel layer, the default Bounds (zero center and size) is
          /// returned.
          /// </summary>
          public static Bounds RendererBounds(this Transform transform)
          {
               var newBounds = new Bounds();
               bool isFirst = true;

               int cadModelLayer = LayerMask.NameToLayer("CADModel");
               var renderers = transform.GetComponentsInChildren<Renderer>();

               foreach (var childRenderer in renderers)
               {
                    if (childRenderer.gameObject.layer != cadModelLayer)
                    {
                         continue;
                    }

                    // The first renderer's bounds replace the default, so the empty bounds at the
                    // origin are not merged in.
                    if (isFirst == true)
                    {
                         newBounds = childRenderer.bounds;
                         isFirst = false;
                    }
                    else
                    {
                         newBounds.Encapsulate(childRenderer.bounds);
                    }
               }

               return newBounds;
          }

          /// <summary>
          /// Object.Destroy is deferred, so each child is detached and deactivated first;
          /// childCount is already zero when the method returns.
          /// </summary>
          public static void RemoveContents(this Transform container)
          {
               var destroyObjects = new System.Collections.Generic.List<GameObject>(container.childCount);
               for (int i = container.childCount - 1; i >= 0; i--)
               {
                    Transform child = container.GetChild(i);
                    child.gameObject.SetActive(false);
                    child.parent = null;
                    destroyObjects.Add(child.gameObject);
               }
               for (int i = destroyObjects.Count - 1; i >= 0; i--)
               {
                    Object.Destroy(destroyObjects[i]);
               }
          }

          /// <summary>
          /// Iterating a Transform visits only direct children.
          /// </summary>
          public static void DeactivateChildren(this Transform parent)
          {
               foreach (Transform child in parent)
               {
                    child.gameObject.SetActive(false);
               }
          }

          /// <summary>
          /// Uses activeSelf, so a child counts even when an ancestor is inactive.
          /// </summary>
          public static int GetActiveChildCount(this Transform transform)
          {
               var count = 0;

               foreach (Transform child in transform)
               {
                    if (child.gameObject.activeSelf == true)
                    {
                         count++;
                    }
               }

               return count;
          }

          /// <summary>
          /// Returns the signed local axis (right, up or forward) with the largest absolute dot
          /// product against axisToMatch. For a unit-length axisToMatch, the squared dots with the
          /// three orthonormal axes sum to 1, so an absolute dot of 0.7072 or more must be the
          /// largest, and later axes are skipped. Example: identity rotation with (0,0,-1) gives
          /// dots 0, 0 and -1, so the result is z_minus. Ties keep the earlier axis because the
          /// comparison is strict.
          /// </summary>
          public static EAxisDirection GetClosestAxisTo(this Transform axisToCheck, Vector3 axisToMatch)
          {
               //use dot product to get whether its 0+ or 0-, its closest to 1 or -1. 
               float value = Vector3.Dot(axisToMatch, axisToCheck.right);
               float highestValue = Mathf.Abs(value);
               EAxisDirection closest = value < 0 ? EAxisDirection.x_minus : EAxisDirection.x;

               if (highestValue < 0.7072f)
               {
                    value = Vector3.Dot(axisToMatch, axisToCheck.up);
                    float absoluteValue = Mathf.Abs(value);

                    if (absoluteValue > highestValue)
                    {
                         highestValue = absoluteValue;
                         closest = value < 0 ? EAxisDirection.y_minus : EAxisDirection.y;
                    }

                    if (highestValue < 0.7072f)
                    {
                         value = Vector3.Dot(axisToMatch, axisToCheck.forward);
                         absoluteValue = Mathf.Abs(value);

                         if (absoluteValue > highestValue)
                         {
                              // highestValue is not needed after the last axis.
                              closest = value < 0 ? EAxisDirection.z_minus : EAxisDirection.z;
                         }
                    }
               }

               return closest;
          }

          /// <summary>
          /// Under the assembly root, the assembly's CAD file scale is returned. Otherwise it
          /// climbs through LayoutModelInstance ancestors to the first one with a CadFile, and
          /// falls back to 0.001 if none is found.
          /// </summary>
          public static float GetModelScale(this Transform modelChild)
          {
               const float DEFAULT = 0.001f;

               if (AssemblyManager.Instance.Root.transform != null && modelChild.IsChildOf(AssemblyManager.Instance.Root.transform))
               {
                    return AssemblyManager.Instance.CadFile.UnitScale;
               }

               var parentModel = modelChild.GetComponentInParent<LayoutModelInstance>();
               while (parentModel != null)
               {
                    if (parentModel.CadFile != null)
                    {
                         return parentModel.CadFile.UnitScale;
                    }

                    if (parentModel.transform.parent == null)
                    {
                         parentModel = null;
                    }
                    else
                    {
                         // Starts from the parent because GetComponentInParent includes the object
                         // itself and would return the same instance again.
                         parentModel = parentModel.transform.parent.GetComponentInParent<LayoutModelInstance>();
                    }
               }
               return DEFAULT;
          }

          /// <summary>
          /// Joins names from the root down, for example "Root/Arm/Hand".
          /// </summary>
          public static string FullPath(this Transform node)
          {
               var result = node.name;
               while (node.parent != null)
               {
                    node = node.parent;
                    result = node.name + "/" + result;
               }
               return result;
          }
     }
}
