/*
 * Abstract base for video recorder components: subclasses must supply StopRecording and may
 * override the settable FileName.
 */
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.Video;
using VideoCapture = Evereal.VideoCapture.VideoCapture;

namespace XR.MediaCapture
{
    public abstract class VideoRecorderBase : MonoBehaviour
    {
        public abstract void StopRecording();

        public virtual string FileName { get; protected set; }
    }
}
