/*
 * General Unity helpers for time formatting, unique name generation, swapping materials and layers
 * across hierarchies, loading image files into sprites, delayed main-thread callbacks and
 * recursive CAD-layer bounds. Each helper is independent, and none keeps state between calls.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.Utility
{
     public static class UnityHelpers
     {
          public static string GetTimeDisplayString(double timeInSeconds)
          {
               return GetTimeDisplayString(System.TimeSpan.FromSeconds(timeInSeconds));
          }

          public static string GetTimeDisplayString(System.TimeSpan timeSpan)
          {
               // Shows the minutes component (0-59), seconds and milliseconds, and drops hours:
               // 75.5 seconds gives "1:15.500", and 3725 seconds gives "2:05.000".
               return timeSpan.ToString(@"m\:ss\.fff");
          }

          public static string GetNextAvailableName(this string nameTemplate,
               System.Collections.Generic.List<string> currentNames)
          {
               // Starts at count + 1 and counts up until the name is free; with template "Layout"
               // and names "Layout 1" and "Layout 3", it tries "Layout 3", then returns "Layout
               // 4".
               int index = currentNames.Count + 1;
               string name;
               do
               {
                    name = $"{nameTemplate} {index++}";
               }
               while (currentNames.Contains(name) == true);

               return name;
          }

          public static void SwapMaterials(this GameObject gameObject, Material swapMaterial, LayerMask layerMask)
          {
               var renderers = gameObject.GetComponentsInChildren<Renderer>();
               foreach (var renderer in renderers)
               {
                    if (layerMask.ContainsLayer(renderer.gameObject.layer) == true)
                    {
                         // The getter returns an array copy, so the edited array must be assigned
                         // back for the swap to apply.
                         var materials = renderer.materials;
                         for (int i = 0; i < materials.Length; i++)
                         {
                              materials[i] = swapMaterial;
                         }
                         renderer.materials = materials;
                    }
               }
          }

          /// <summary>
          /// Every object whose layer is not in the mask is changed, and recursion continues into
          /// the children of unchanged objects too.
          /// </summary>
          public static void SetLayerRecursively(GameObject gameObject, int layerToSet, LayerMask layersToLeaveUnchanged)
          {
               if (layersToLeaveUnchanged.ContainsLayer(gameObject.layer) == false)
               {
                    gameObject.layer = layerToSet;
               }

               foreach (Transform childTransform in gameObject.transform)
               {
                    if (childTransform != null)
                    {
                         SetLayerRecursively(childTransform.gameObject, layerToSet, layersToLeaveUnchanged);
                    }
               }
          }

          /// <summary>
          /// GameObject.layer takes a layer index, so the value is used as an index, not a mask.
          /// </summary>
          public static void SetObjectsToLayer(System.Collections.Generic.List<GameObject> objects, int layerMaskValue)
          {
               foreach (var instance in objects)
               {
                    instance.layer = layerMaskValue;
               }
          }

          /// <summary>
          /// Returns null when the file is missing, the extension is not a lowercase .png, .jpg or
          /// .jpeg, the bytes cannot be decoded, or an exception is thrown.
          /// </summary>
          public static Sprite GetSpriteFromImageFile(string fullPathToImage)
          {
               Sprite newSprite = null;

               if (File.Exists(fullPathToImage) == false)
               {
                    Debug.LogError("No file at the provided path: " + fullPathToImage);
                    return null;
               }

               try
               {
                    string extension = Path.GetExtension(fullPathToImage);
                    if (extension == ".png" || extension == ".jpg" || extension == ".jpeg")
                    {
                         byte[] byteArray = null;
                         using (Stream stream = new FileStream(fullPathToImage, FileMode.Open, FileAccess.Read, FileShare.Read))
                         {
                              if (stream != null)
                              {
                                   byteArray = new byte[stream.Length];
                                   stream.Read(byteArray, 0, byteArray.Length);
                              }
                         }

                         if (byteArray != null)
                         {
                              // The 1x1 size is a placeholder; LoadImage resizes the texture to
                              // the image.
                              var spriteTex = new Texture2D(1, 1);
                              if (spriteTex.LoadImage(byteArray) == true)
                              {
                                   // A pivot of Vector2.zero places the sprite's origin at its
                                   // bottom-left corner.
                                   newSprite = Sprite.Create(spriteTex, new Rect(0, 0, spriteTex.width, spriteTex.height),
                                        Vector2.zero);
                              }
                         }

                    }
               }
               catch
               {
                    Debug.LogError("Error in creating image from file at path: " + fullPathToImage);
               }

               return newSprite;
          }

          /// <summary>
          /// Seconds are truncated to whole milliseconds (1.2345 becomes 1234 ms). The main-thread
          /// await ensures the callback runs on Unity's main thread even if the delay resumes
          /// elsewhere. As async void, the caller cannot await it or catch its exceptions.
          /// </summary>
          public static async void DelayAsync(System.Action method, float seconds)
          {
               await Task.Delay((int)(seconds * 1000));
               await Awaitable.MainThreadAsync();
               method.Invoke();
          }

          /// <summary>
          /// The caller passes initialBounds as true. The first CAD-layer renderer found
          /// depth-first replaces the bounds, and later ones are encapsulated.
          /// </summary>
          public static Bounds GetCADModelAABB(Transform transform, Bounds bounds, ref bool initialBounds)
          {
               const int CADMODEL_LAYER = 9;

               if (transform.TryGetComponent<Renderer>(out Renderer renderer) == true)
               {
                    if (transform.gameObject.layer != CADMODEL_LAYER)
                    {
                         // The return comes before the child loop, so the children of a renderer
                         // on another layer are not visited; objects without a renderer are still
                         // recursed into.
                         return bounds;
                    }

                    if (initialBounds == true)
                    {
                         bounds = new Bounds(renderer.bounds.center, renderer.bounds.size);
                         initialBounds = false;
                    }
                    else
                    {
                         bounds.Encapsulate(renderer.bounds);
                    }
               }

               for (var i = 0; i < transform.childCount; i++)
               {
                    bounds = GetCADModelAABB(transform.GetChild(i), bounds, ref initialBounds);
               }

               return bounds;
          }
     }
}
