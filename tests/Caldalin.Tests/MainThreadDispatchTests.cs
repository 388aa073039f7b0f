/*
 * Checks that work queued with MainThreadDispatch.Run from another thread waits for the next frame
 * and then runs on the main thread, at most 64 items per frame. The 100 queued items therefore run
 * as 64 in the first frame and 36 in the next.
 */
using System.Threading;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class MainThreadDispatchTests
    {
        [Fact]
        public void QueuedFromAnotherThreadRunsOnTheMainThreadAtMost64AFrame()
        {
            MainThreadDispatch.Init();
            int mainThread = Thread.CurrentThread.ManagedThreadId, ran = 0;
            bool allOnMain = true;
            var worker = new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                    MainThreadDispatch.Run(() => { ran++; allOnMain &= Thread.CurrentThread.ManagedThreadId == mainThread; });
            });
            worker.Start();
            worker.Join();
            Assert.Equal(0, ran);
            EngineLoop.Frame();
            Assert.Equal(64, ran);
            EngineLoop.Frame();
            Assert.Equal(100, ran);
            Assert.True(allOnMain);
        }
    }
}
