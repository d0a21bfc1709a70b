/*
 * Loads a guide's media in two passes. The first pass asks the file cache manager, when one is
 * registered, for each media file's local path on a worker thread, and turns each image whose file
 * exists into a sprite. The second pass, run only after every fetch has finished, creates one item
 * per placed instance of each media that exists on the server. Items go under the container, are
 * tracked in a list that UnloadAllMedia destroys and clears, and are passed to the models manager
 * when it is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.External;
using XR.General;

namespace Tallafen.Guides
{
    /// <summary>
    /// Fetches the guide's media files into the cache, makes sprites of the images, and creates
    /// the media items placed in the guide.
    /// </summary>
    public class GuideMediaManager : MonoBehaviour
    {
        /// <summary>
        /// Entries are lowercase with a leading dot, matching the lowered result of
        /// Path.GetExtension.
        /// </summary>
        private static readonly string[] IMAGE_EXTENSIONS = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tga" };

        public static GuideMediaManager Instance { get; private set; }

        [SerializeField] private Transform _mediaContainer;
        [SerializeField] private GuidesImagePanel _imagePanelPrefab;
        [SerializeField] private GuidesVideoPanel _videoPanelPrefab;

        private readonly List<GuidesMediaItem> _mediaItems = new List<GuidesMediaItem>();

        public GuidesImagePanel ImagePanelPrefab => _imagePanelPrefab;
        public GuidesVideoPanel VideoPanelPrefab => _videoPanelPrefab;
        public IReadOnlyList<GuidesMediaItem> MediaItems => _mediaItems;

        public static bool IsImageFile(string fileName)
        {
            // A null name becomes empty and yields no extension, so it is not an image;
            // "Photo.JPG" gives ".jpg" and matches, while "a.tar.gz" gives ".gz" and does not.
            var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            return Array.IndexOf(IMAGE_EXTENSIONS, extension) >= 0;
        }

        /// <summary>
        /// Fetches every media file of the guide (one at a time, off the main thread), then creates
        /// the media items stored in the guide.
        /// </summary>
        public async Task LoadGuideMedia()
        {
            var dataManager = GuidesManager.Instance.DataManager;
            // Without a cache manager nothing is fetched, and CachedFile keeps whatever value it
            // already had.
            var cacheManager = Managers.Has<FileCacheManager>() ? Managers.Get<FileCacheManager>() : null;

            for (int i = 0; i < dataManager.Media.Count; i++)
            {
                var media = dataManager.Media[i];
                if (cacheManager != null)
                {
                    // Copied into locals so the worker-thread lambda captures only these values,
                    // not the media object.
                    var id = media.Id;
                    var mediaName = media.Name;
                    var date = media.ModifiedDate;
                    try
                    {
                        // Each fetch is awaited before the next begins, so files are requested one
                        // at a time.
                        media.CachedFile = await Task.Run(() => cacheManager.RequestGuideMedia(id, mediaName, date));
                    }
                    catch (Exception ex)
                    {
                        // A failed fetch is logged and its path cleared, so this media gets no
                        // sprite and the loop moves on.
                        Debug.LogWarningFormat("Guide media {0} could not be fetched: {1}", mediaName, ex.Message);
                        media.CachedFile = null;
                    }
                }

                if (media.IsImage && !string.IsNullOrEmpty(media.CachedFile) && File.Exists(media.CachedFile))
                {
                    // LoadImage resizes this 2x2 texture to the image's own dimensions.
                    var texture = new Texture2D(2, 2);
                    texture.LoadImage(File.ReadAllBytes(media.CachedFile));
                    // The rectangle covers the whole texture, with the pivot at its centre.
                    media.Sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }

            for (int i = 0; i < dataManager.Media.Count; i++)
            {
                // Media not on the server get no items, even if they have instances.
                if (!dataManager.MediaExistsOnServer(i))
                {
                    continue;
                }
                for (int j = 0; j < dataManager.Media[i].Instances.Count; j++)
                {
                    var item = CreateItemObject(dataManager.Media[i].Name);
                    // Receives the media index and instance index; each item finishes initialising
                    // before the next is created.
                    await item.InitialiseFromData(i, j);
                }
            }
        }

        /// <summary>
        /// Places a new item of the given media in the guide (author mode).
        /// </summary>
        public async Task<GuidesMediaItem> AddMediaItem(int mediaIndex)
        {
            var dataManager = GuidesManager.Instance.DataManager;
            if (!dataManager.MediaExistsOnServer(mediaIndex))
            {
                // Callers must handle null for media missing from the server.
                return null;
            }
            var item = CreateItemObject(dataManager.Media[mediaIndex].Name);
            await item.InitialiseAsNew(mediaIndex);
            return item;
        }

        public void UnloadAllMedia()
        {
            foreach (var item in _mediaItems)
            {
                // Skips entries whose objects were already destroyed elsewhere.
                if (item != null)
                {
                    Destroy(item.gameObject);
                }
            }
            _mediaItems.Clear();
        }

        private GuidesMediaItem CreateItemObject(string mediaName)
        {
            var itemObject = new GameObject(mediaName);
            // Falls back to this object when no container is set; false keeps the new object's
            // local transform values.
            itemObject.transform.SetParent(_mediaContainer != null ? _mediaContainer : transform, false);
            var item = itemObject.AddComponent<GuidesMediaItem>();
            // Tracked before initialisation, so UnloadAllMedia also removes items whose setup did
            // not finish.
            _mediaItems.Add(item);
            if (GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.AddToLoadedObjects(item);
            }
            return item;
        }

        private void Awake()
        {
            // Only the first instance to wake becomes Instance; later ones are not registered.
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the reference, so destroying a duplicate leaves
            // it intact.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
