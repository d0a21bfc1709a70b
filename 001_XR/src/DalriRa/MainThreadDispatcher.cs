using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Runs work handed in from any thread (Cintoo callbacks, finished load tasks) on the main thread,
    /// in the order it was handed in, at the next frame update. The scene holds one; when none is
    /// there, the first use on the main thread makes one that lives across scene loads.
    /// </summary>
    public class MainThreadDispatcher : MonoBehaviour
    {
        /// <summary>
        /// Work that takes one value, as the Cintoo handlers do.
        /// </summary>
        public delegate void Function(object value);

        private static MainThreadDispatcher _instance;
        private static int _mainThreadId = -1;

        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        public static MainThreadDispatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (_mainThreadId != -1 && Thread.CurrentThread.ManagedThreadId != _mainThreadId)
                    {
                        Debug.LogError("MainThreadDispatcher: no dispatcher in the scene, and one cannot be made off the main thread.");
                        return null;
                    }

                    var dispatcherObject = new GameObject("MainThreadDispatcher");
                    DontDestroyOnLoad(dispatcherObject);
                    _instance = dispatcherObject.AddComponent<MainThreadDispatcher>();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Queues function(value) for the main thread.
        /// </summary>
        public void Call(Function function, object value)
        {
            if (function == null) return;
            _queue.Enqueue(() => function(value));
        }

        /// <summary>
        /// Queues action for the main thread.
        /// </summary>
        public void Call(Action action)
        {
            if (action == null) return;
            _queue.Enqueue(action);
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }

            _instance = this;
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Runs everything queued so far; work queued while this runs waits for the next frame.
        /// One failing call is logged and does not stop the others.
        /// </summary>
        private void Update()
        {
            int count = _queue.Count;
            for (int i = 0; i < count && _queue.TryDequeue(out var action); i++)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
