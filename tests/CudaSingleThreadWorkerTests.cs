using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace DataSetLoading.Tests
{
    public class CudaSingleThreadWorkerTests
    {
        [Fact]
        public void RunsDelegatesInTurnOnItsOwnThread()
        {
            List<string> calls = new List<string>();
            List<int> threads = new List<int>();
            using (CudaSingleThreadWorker worker = new CudaSingleThreadWorker(ThreadPriority.Normal))
            {
                for (int n = 0; n < 3; n++)
                {
                    int call = n;
                    worker.Execute(() =>
                    {
                        Thread.Sleep(20);
                        calls.Add(Thread.CurrentThread.Name + " " + call);
                        threads.Add(Thread.CurrentThread.ManagedThreadId);
                    });
                    // Execute returns only after the delegate has run
                    Assert.Equal(call + 1, calls.Count);
                }
            }

            Assert.Equal(new[] { "Single thread worker 0", "Single thread worker 1", "Single thread worker 2" }, calls);
            Assert.All(threads, id => Assert.Equal(threads[0], id));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threads[0]);
        }
    }
}
