using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>Brings an async method back to the main thread: <c>await Awaiters.MainThread</c> continues at
    /// once when already there, otherwise in the next frame's Update of this component.</summary>
    public class Awaiters : MonoBehaviour
    {
        static readonly ConcurrentQueue<Action> queued = new ConcurrentQueue<Action>();
        static int mainThreadId = -1;

        public static MainThreadAwaiter MainThread { get { return new MainThreadAwaiter(); } }

        void Awake()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            while (queued.TryDequeue(out _)) { }
        }

        void Update()
        {
            for (int n = queued.Count; n > 0 && queued.TryDequeue(out Action next); n--)
            {
                try { next(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>The awaitable (and its own awaiter) behind <see cref="MainThread"/>.</summary>
        public struct MainThreadAwaiter : INotifyCompletion
        {
            public MainThreadAwaiter GetAwaiter() { return this; }

            public bool IsCompleted { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }

            public void OnCompleted(Action continuation) { queued.Enqueue(continuation); }

            public void GetResult() { }
        }
    }
}
