// Stand-in for Unity 6's UnityEngine.Awaitable and Awaitable<T>: awaitable results that `async Awaitable`
// methods return (through their method builder), and the thread switches MainThreadAsync (continues on the
// frame loop through FrameLoop's SynchronizationContext) and BackgroundThreadAsync (continues on the thread
// pool). As in Unity, a continuation runs on the thread that completes the Awaitable.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Awaitable also has Cancel, frame and time waits such as NextFrameAsync and
    /// WaitForSecondsAsync, and FromAsyncOperation. This stub has none of these, so outside an
    /// async method only MainThreadAsync and BackgroundThreadAsync create one.
    /// </summary>
    [AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        readonly object m_Lock = new object();
        bool m_Completed;
        ExceptionDispatchInfo m_Exception;
        Action m_Continuation;

        internal Awaitable() { }

        public bool IsCompleted { get { lock (m_Lock) return m_Completed; } }

        // A thread switch: the continuation, once given, is completed and run on the target thread.
        Action<Action> m_Switch;

        /// <summary>Continues on the main thread: at once when already there, else on the next frame-loop pass.</summary>
        public static Awaitable MainThreadAsync()
        {
            var awaitable = new Awaitable();
            if (FrameLoop.IsMainThread) awaitable.SetResult();
            else
            {
                var context = FrameLoop.MainThreadSynchronizationContext;
                awaitable.m_Switch = run => context.Post(_ => run(), null);
            }
            return awaitable;
        }

        /// <summary>Continues on a thread-pool thread: at once when already off the main thread.</summary>
        public static Awaitable BackgroundThreadAsync()
        {
            var awaitable = new Awaitable();
            if (!FrameLoop.IsMainThread) awaitable.SetResult();
            else awaitable.m_Switch = run => ThreadPool.QueueUserWorkItem(_ => run());
            return awaitable;
        }

        internal void SetResult() => Complete(null);
        internal void SetException(Exception exception) => Complete(ExceptionDispatchInfo.Capture(exception));

        void Complete(ExceptionDispatchInfo exception)
        {
            Action continuation;
            lock (m_Lock)
            {
                if (m_Completed) return;
                m_Completed = true;
                m_Exception = exception;
                continuation = m_Continuation;
                m_Continuation = null;
            }
            continuation?.Invoke();
        }

        internal void OnCompleted(Action continuation)
        {
            Action<Action> threadSwitch;
            lock (m_Lock)
            {
                threadSwitch = m_Switch;
                m_Switch = null;
                if (threadSwitch == null && !m_Completed)
                {
                    m_Continuation += continuation;
                    return;
                }
            }
            if (threadSwitch != null)
            {
                threadSwitch(() =>
                {
                    SetResult();
                    continuation();
                });
                return;
            }
            continuation();
        }

        internal void ThrowIfFaulted()
        {
            ExceptionDispatchInfo exception;
            lock (m_Lock) exception = m_Exception;
            exception?.Throw();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Awaitable m_Awaitable;
            internal Awaiter(Awaitable awaitable) { m_Awaitable = awaitable; }
            public bool IsCompleted => m_Awaitable.IsCompleted;
            public void OnCompleted(Action continuation) => m_Awaitable.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => m_Awaitable.OnCompleted(continuation);
            public void GetResult() => m_Awaitable.ThrowIfFaulted();
        }

        /// <summary>The builder the compiler uses for `async Awaitable` methods.</summary>
        public struct AwaitableAsyncMethodBuilder
        {
            Awaitable m_Task;

            public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { m_Task = new Awaitable() };
            public Awaitable Task => m_Task ??= new Awaitable();
            public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
            public void SetStateMachine(IAsyncStateMachine stateMachine) { }
            public void SetResult() => Task.SetResult();
            public void SetException(Exception exception) => Task.SetException(exception);
            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                awaiter.OnCompleted(Resume(stateMachine));
            }
            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                awaiter.UnsafeOnCompleted(Resume(stateMachine));
            }
            // The boxed state machine keeps the builder, so later awaits reuse this one continuation.
            internal static Action Resume<TStateMachine>(TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            {
                IAsyncStateMachine boxed = stateMachine;
                boxed.SetStateMachine(boxed);
                return boxed.MoveNext;
            }
        }

        /// <summary>The builder the compiler uses for `async Awaitable&lt;T&gt;` methods.</summary>
        public struct AwaitableAsyncMethodBuilder<TResult>
        {
            Awaitable<TResult> m_Task;

            public static AwaitableAsyncMethodBuilder<TResult> Create() => new AwaitableAsyncMethodBuilder<TResult> { m_Task = new Awaitable<TResult>() };
            public Awaitable<TResult> Task => m_Task ??= new Awaitable<TResult>();
            public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
            public void SetStateMachine(IAsyncStateMachine stateMachine) { }
            public void SetResult(TResult result) => Task.SetResult(result);
            public void SetException(Exception exception) => Task.SetException(exception);
            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                awaiter.OnCompleted(AwaitableAsyncMethodBuilder.Resume(stateMachine));
            }
            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                awaiter.UnsafeOnCompleted(AwaitableAsyncMethodBuilder.Resume(stateMachine));
            }
        }
    }

    [AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T>
    {
        readonly Awaitable m_Inner = new Awaitable();
        T m_Result;

        internal Awaitable() { }

        public bool IsCompleted => m_Inner.IsCompleted;

        internal void SetResult(T result)
        {
            m_Result = result;
            m_Inner.SetResult();
        }
        internal void SetException(Exception exception) => m_Inner.SetException(exception);

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Awaitable<T> m_Awaitable;
            internal Awaiter(Awaitable<T> awaitable) { m_Awaitable = awaitable; }
            public bool IsCompleted => m_Awaitable.IsCompleted;
            public void OnCompleted(Action continuation) => m_Awaitable.m_Inner.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => m_Awaitable.m_Inner.OnCompleted(continuation);
            public T GetResult()
            {
                m_Awaitable.m_Inner.ThrowIfFaulted();
                return m_Awaitable.m_Result;
            }
        }
    }
}
