/*
 * Runs callbacks from network or TCP threads on Unity's main thread. Init must be called on the
 * main thread first: it records that thread's id and creates a hidden persistent runner object.
 * Until then IsMainThread is false and every Run call is queued. Run executes inline when it is
 * already on the main thread with a runner, and queues the action otherwise. The runner's Update
 * drains the queue, and any exception is logged rather than passed on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Caldalin
{
    /// <summary>将网络线程/TCP线程的回调调度到 Unity 主线程。</summary>
    internal static class MainThreadDispatch
    {
        /// <summary>
        /// A concurrent FIFO, so worker threads can enqueue while Update dequeues.
        /// </summary>
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// 0 means Init has not run yet.
        /// </summary>
        private static int mainThreadId;
        private static Runner runner;

        internal static bool IsMainThread =>
            mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId == mainThreadId;

        internal static void Init()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            EnsureRunner();
        }

        internal static void Run(Action action)
        {
            if (action == null) return;
            if (IsMainThread && runner != null)
            {
                SafeInvoke(action);
                return;
            }
            queue.Enqueue(action);
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            Run(() =>
            {
                var r = EnsureRunner();
                if (r != null)
                    r.StartCoroutine(routine);
            });
        }

        /// <summary>
        /// Creates the runner lazily and only on the main thread; from any other thread it returns
        /// null, which is why StartCoroutine defers through Run.
        /// </summary>
        private static Runner EnsureRunner()
        {
            if (runner != null)
                return runner;
            if (!IsMainThread)
                return null;
            var go = new GameObject("[Caldalin] MainThreadDispatch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            return runner;
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                // At most 64 actions run per frame; for example, 200 queued actions drain over
                // four frames as 64, 64, 64 and 8.
                int budget = 64;
                while (budget-- > 0 && queue.TryDequeue(out var action))
                    SafeInvoke(action);
            }
        }

        private static void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] MainThreadDispatch: {e.Message}");
            }
        }
    }
}
