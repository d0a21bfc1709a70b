using System;

namespace XR.ModelLoad
{
    /// <summary>
    /// The steps of a model load, in the order they run.
    /// </summary>
    public enum LoadStage
    {
        Reading,
        Meshes,
        Building
    }

    /// <summary>
    /// Raised while a model loads: the step it is in and how far through that step it is, from 0
    /// to 100. Raised from the thread doing the work, which may not be the main thread.
    /// </summary>
    public class LoadProgressEventArgs : EventArgs
    {
        public readonly LoadStage stage;
        public readonly double progress;

        public LoadProgressEventArgs(LoadStage stage, double progress)
        {
            this.stage = stage;
            this.progress = progress < 0 ? 0 : (progress > 100 ? 100 : progress);
        }
    }
}
