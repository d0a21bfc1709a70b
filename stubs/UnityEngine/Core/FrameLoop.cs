// The stand-in's own entry beside Unity's API: the frame loop that Unity's player runs. The start and the
// tests call Step/Run to advance frames. Each frame: time advances by a fixed step, posted await
// continuations run, then Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, the canvases' update
// (Canvas.willRenderCanvases), Application.onBeforeRender, end-of-frame coroutines and the deferred Destroy
// calls, in Unity's order. The [RuntimeInitializeOnLoadMethod] methods run once, when the loop first starts.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class FrameLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object target, float time)> s_Destroys = new List<(Object, float)>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static MainThreadContext s_Context = new MainThreadContext();
        static Thread s_MainThread;

        class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Time;
            public float Repeat;
        }

        /// <summary>The SynchronizationContext that runs await continuations on the frame loop.</summary>
        public static SynchronizationContext MainThreadSynchronizationContext { get { EnsureMainThread(); return s_Context; } }
        public static bool IsMainThread => s_MainThread == null || Thread.CurrentThread == s_MainThread;

        /// <summary>
        /// Makes the calling thread the main thread and installs the frame loop's SynchronizationContext there, as
        /// Unity's main thread always has its context (objects and script messages ask for it too).
        /// </summary>
        public static void EnsureMainThread()
        {
            if (s_MainThread == null) s_MainThread = Thread.CurrentThread;
            if (Thread.CurrentThread == s_MainThread && SynchronizationContext.Current != s_Context)
                SynchronizationContext.SetSynchronizationContext(s_Context);
            if (!s_RuntimeInitialized)
            {
                s_RuntimeInitialized = true;
                RunRuntimeInitializers();
            }
        }

        static bool s_RuntimeInitialized;

        /// <summary>
        /// Calls the static methods marked [RuntimeInitializeOnLoadMethod], once per process, in the order of their
        /// load types, as the player does when it starts.
        /// </summary>
        static void RunRuntimeInitializers()
        {
            // SubsystemRegistration sorts first and every other load type, AfterSceneLoad
            // included, follows in this single pass with no scene load in between. Unity runs
            // AfterSceneLoad methods, the attribute's default, only after the first scene has
            // loaded.
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null && x.method.GetParameters().Length == 0 && !x.method.ContainsGenericParameters)
                .OrderBy(x => x.attribute.loadType switch
                {
                    RuntimeInitializeLoadType.SubsystemRegistration => 0,
                    RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
                    RuntimeInitializeLoadType.BeforeSplashScreen => 2,
                    RuntimeInitializeLoadType.BeforeSceneLoad => 3,
                    _ => 4
                })
                .ToList();
            foreach (var (method, _) in methods)
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            EnsureMainThread();
            Time.frameCount++;
            // Every frame advances by the fixed Time.FrameStep, scaled by timeScale for Time.time.
            // Unity takes deltaTime from the real time elapsed between frames.
            Time.unscaledDeltaTime = Time.FrameStep;
            Time.deltaTime = Time.FrameStep * Time.timeScale;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.time += Time.deltaTime;

            // This drain at the top of the frame runs await continuations before Start and
            // FixedUpdate. Unity's synchronization context runs its queue once per frame, after
            // Update, which matches only the later drain that follows the Invoke calls.
            s_Context.RunPending();

            foreach (var b in Live())
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    b.CallMessage("Start");
                }
            // FixedUpdate runs exactly once per frame here. Unity runs it zero or more times per
            // frame to keep pace with fixedDeltaTime.
            foreach (var b in Live()) if (b.m_Started && b.isActiveAndEnabled) b.CallMessage("FixedUpdate");
            foreach (var b in Live()) if (b.m_Started && b.isActiveAndEnabled) b.CallMessage("Update");
            ResumeCoroutines(endOfFrame: false);
            RunInvokes();
            s_Context.RunPending();
            foreach (var b in Live()) if (b.m_Started && b.isActiveAndEnabled) b.CallMessage("LateUpdate");
            Canvas.ForceUpdateCanvases();
            Application.CallBeforeRender();
            ResumeCoroutines(endOfFrame: true);
            // Deferred Destroy calls complete only after the end-of-frame coroutines, so a
            // WaitForEndOfFrame resume still sees objects destroyed this frame. Unity finishes
            // such destroys after the current Update loop and before rendering, so they are gone
            // before end-of-frame coroutines run.
            RunDestroys();
            SceneManagement.SceneManager.CompletePendingLoads();
        }

        /// <summary>Runs the given number of frames.</summary>
        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>Runs frames until the condition holds, at most maxFrames; tells whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        /// <summary>Sends OnApplicationQuit to every live script, as Unity does when the player quits.</summary>
        public static void Quit()
        {
            foreach (var b in Live()) b.CallMessage("OnApplicationQuit");
        }

        /// <summary>Destroys every object and restarts time: a fresh player on the calling thread, for the tests.</summary>
        public static void Reset()
        {
            s_MainThread = null;
            s_Context = new MainThreadContext(); // the last player's pending and late continuations die with it
            EnsureMainThread();
            foreach (var go in GameObject.AllLive().Where(g => g.transform.parent == null).ToArray()) go.DestroyNow();
            GameObject.ClearAll();
            ScriptableObject.ClearAll();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Destroys.Clear();
            s_Invokes.Clear();
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.LevelLoadTime = 0f;
            Application.ResetState();
            SceneManagement.SceneManager.ResetScenes();
        }

        static IEnumerable<MonoBehaviour> Live()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.ToArray().Where(b => !b.m_Destroyed);
        }

        internal static void Register(MonoBehaviour behaviour) => s_Behaviours.Add(behaviour);

        // ---- Destroy ----
        internal static void ScheduleDestroy(Object target, float delay) => s_Destroys.Add((target, Time.time + Math.Max(0f, delay)));

        static void RunDestroys()
        {
            var due = s_Destroys.Where(d => d.time <= Time.time).ToList();
            s_Destroys.RemoveAll(d => d.time <= Time.time);
            foreach (var (target, _) in due)
                if (!target.m_Destroyed) target.DestroyNow();
        }

        // ---- Coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { Owner = owner, Routine = routine, MethodName = methodName };
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in s_Coroutines.Where(c => c.Owner == (object)owner && match(c)).ToArray()) Finish(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner, string methodName)
        {
            foreach (var c in s_Coroutines.Where(c => c.Owner == (object)owner && (methodName == null || c.MethodName == methodName)).ToArray())
                Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.Done = true;
            s_Coroutines.Remove(c);
        }

        /// <summary>Runs the coroutine up to its next yield and records what it waits for.</summary>
        static void Advance(Coroutine c)
        {
            while (true)
            {
                bool more;
                try { more = c.Routine.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.Owner);
                    Finish(c);
                    return;
                }
                if (!more || c.Done) { Finish(c); return; }
                object current = c.Routine.Current;
                c.YieldFrame = Time.frameCount;
                switch (current)
                {
                    case IEnumerator nested when !(current is CustomYieldInstruction):
                        var child = new Coroutine { Owner = c.Owner, Routine = nested };
                        s_Coroutines.Add(child);
                        Advance(child);
                        if (child.Done) continue;
                        c.Waiting = child;
                        return;
                    case Coroutine other when other.Done:
                        continue;
                    case AsyncOperation op when op.isDone:
                        c.Waiting = op;
                        return;
                    case WaitForSeconds s:
                        c.ResumeTime = Time.time + s.m_Seconds;
                        c.Waiting = s;
                        return;
                    default:
                        c.Waiting = current;
                        return;
                }
            }
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.Waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= c.ResumeTime && Time.frameCount > c.YieldFrame;
                case CustomYieldInstruction custom: return !endOfFrame && Time.frameCount > c.YieldFrame && !custom.keepWaiting;
                case Coroutine other: return !endOfFrame && other.Done;
                case AsyncOperation op: return !endOfFrame && op.isDone && Time.frameCount > c.YieldFrame;
                default: return !endOfFrame && Time.frameCount > c.YieldFrame;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.Done || !s_Coroutines.Contains(c)) continue;
                if (c.Owner == null || c.Owner.m_Destroyed) { Finish(c); continue; }
                if (Ready(c, endOfFrame)) Advance(c);
            }
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
            => s_Invokes.Add(new InvokeEntry { Owner = owner, Method = method, Time = Time.time + delay, Repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour owner, string method)
            => s_Invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));

        static void RunInvokes()
        {
            foreach (var entry in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(entry) || entry.Time > Time.time) continue;
                if (entry.Owner.m_Destroyed) { s_Invokes.Remove(entry); continue; }
                if (entry.Repeat > 0f) entry.Time += entry.Repeat; else s_Invokes.Remove(entry);
                var method = MonoBehaviour.FindMessage(entry.Owner.GetType(), entry.Method);
                if (method == null) { Debug.LogError($"Trying to Invoke method: {entry.Owner.GetType().Name}.{entry.Method} couldn't be called."); continue; }
                try { method.Invoke(entry.Owner, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, entry.Owner); }
            }
        }

        /// <summary>Runs posted callbacks (await continuations) on the frame loop, as Unity's context does.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;

            public void RunPending()
            {
                int count = m_Queue.Count;
                for (int i = 0; i < count && m_Queue.TryDequeue(out var item); i++)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
