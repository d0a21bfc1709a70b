/*
 * Extends the file cache so that one fixed id resolves to a model file bundled in streaming assets
 * instead of going through the base cache. Every other id is passed on unchanged to the base
 * cache.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace XR.External
{
    public class TutorialSupportedCacheManager : FileCacheManager
    {
        /// <summary>
        /// Generated anew each time the type is loaded, so it cannot be persisted and matched on a
        /// later run.
        /// </summary>
        public static readonly Guid TutorialD = Guid.NewGuid();

        private readonly string _tutorialFile;

        public TutorialSupportedCacheManager(string path) : base(path)
        {
            _tutorialFile = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Pump_Assy.bin");
        }

        [Obsolete]
        public override string RequestCADModel(Guid id, DateTime date, Action<float> progressCallback = null)
        {
            if (id == TutorialD)
            {
                return _tutorialFile;
            }
            return base.RequestCADModel(id, date, progressCallback);
        }

        /// <summary>
        /// The tutorial id returns the bundled path at once, without touching the cancellation
        /// token or calling the progress callback.
        /// </summary>
        public override async Task<string> RequestCADModelAsync(Guid id, DateTime date, CancellationToken cancellationToken, Action<float> progressCallback = null)
        {
            if (id == TutorialD)
            {
                return _tutorialFile;
            }
            return await base.RequestCADModelAsync(id, date, cancellationToken, progressCallback);
        }
    }
}
