/*
 * Keeps a thread-safe queue of actions that a hidden, scene-persistent MonoBehaviour drains in its
 * Update. Init records the calling thread as the main one and creates that runner. Run executes
 * inline only when it is on that thread and the runner exists, and queues otherwise.
 * StartCoroutine goes through Run, so the coroutine is started on the runner from the main thread.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 将回调切到 Unity 主线程执行。
    /// </summary>
    internal static class MainThreadDispatch
    {
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private static int mainThreadId;
        private static Runner runner;

        internal static bool IsMainThread
        {
            // Zero means Init has not run yet, so until then no thread counts as the main one.
            get { return mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId == mainThreadId; }
        }

        internal static void Init()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            EnsureRunner();
        }

        internal static void Run(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (IsMainThread && runner != null)
            {
                SafeInvoke(action);
                return;
            }

            queue.Enqueue(action);
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }

            Run(delegate
            {
                Runner r = EnsureRunner();
                if (r != null)
                {
                    r.StartCoroutine(routine);
                }
            });
        }

        private static Runner EnsureRunner()
        {
            if (runner != null)
            {
                return runner;
            }

            // Unity objects can only be created on the main thread, so other callers get null and
            // must rely on the queue.
            if (!IsMainThread)
            {
                return null;
            }

            GameObject go = new GameObject("[Caldalin] MainThreadDispatch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            return runner;
        }

        private static void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] MainThreadDispatch: " + ex.Message);
            }
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Caps work per frame: with 100 queued actions, 64 run in this Update and the
                // other 36 in the next one.
                const int MaxPerFrame = 64;
                for (int i = 0; i < MaxPerFrame; i++)
                {
                    Action action;
                    if (!queue.TryDequeue(out action))
                    {
                        break;
                    }

                    SafeInvoke(action);
                }
            }
        }
    }
}
