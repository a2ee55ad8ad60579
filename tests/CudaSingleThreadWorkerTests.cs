/*
 * Checks that CudaSingleThreadWorker.Execute runs each delegate on one dedicated thread, not the
 * caller's, and returns only after the delegate finishes. It also checks that the delegate's own
 * exception is handed back to the caller, that the worker keeps working afterwards, and that
 * several calling threads are served without losing a call.
 */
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
                    // Each closure captures its own copy of the index.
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

            // The worker thread is named "Single thread worker", and the calls arrive in the order
            // they were made.
            Assert.Equal(new[] { "Single thread worker 0", "Single thread worker 1", "Single thread worker 2" }, calls);
            Assert.All(threads, id => Assert.Equal(threads[0], id));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threads[0]);
        }

        [Fact]
        public void PassesExceptionsBackAndServesCallersInTurn()
        {
            using (CudaSingleThreadWorker worker = new CudaSingleThreadWorker(ThreadPriority.Normal))
            {
                // the delegate's exception reaches the caller, and the worker goes on
                InvalidOperationException thrown = new InvalidOperationException("gpu");
                Assert.Same(thrown, Record.Exception(() => worker.Execute(() => { throw thrown; })));

                // callers on four threads at once: every delegate runs and every call returns
                int count = 0;
                Thread[] callers = new Thread[4];
                for (int n = 0; n < callers.Length; n++)
                {
                    callers[n] = new Thread(() =>
                    {
                        for (int m = 0; m < 200; m++)
                        {
                            // count++ is not atomic, so reaching exactly 800 (4 threads × 200)
                            // shows that the delegates never ran at the same time.
                            worker.Execute(() => count++);
                        }
                    });
                    // Background threads cannot keep the test process alive if a call hangs.
                    callers[n].IsBackground = true;
                    callers[n].Start();
                }
                // Join waits at most 10 s per thread, so a deadlock in the worker fails the test
                // instead of hanging it.
                Assert.All(callers, caller => Assert.True(caller.Join(10000)));
                Assert.Equal(800, count);
            }
        }
    }
}
