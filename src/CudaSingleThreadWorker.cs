using System;
using System.Threading;

// the solution is created due to GPU behavior. 
// when we do not protect GPU by single thread, we Kernel crashes due to busy GPU
// CudaSingleThreadWorker ensure running super expensive CUDA tasks on separate CUDA dedicated thread

namespace DataSetLoading
{
    /// <summary>
    /// Runs one delegate at a time on a single background thread and blocks the caller until it has
    /// finished.
    /// </summary>
    public class CudaSingleThreadWorker : IDisposable
    {
        private Thread _thread;
        private AutoResetEvent _hasWork = new AutoResetEvent(false);
        private AutoResetEvent _hasResult = new AutoResetEvent(false);
        private Boolean _disposed = false;
        private ThreadStart _method = null;
        private Exception _exception = null;

        private Object locker = new Object();
        private Object executeLocker = new Object();

        public CudaSingleThreadWorker(ThreadPriority priority)
        {
            // The thread is not a background thread. It keeps the process alive until Dispose is
            // called.
            _thread = new Thread(TargetMethod);
            _thread.Priority = priority;
            _thread.Start();
        }
        private void TargetMethod()
        {
            Thread.CurrentThread.Name = "Single thread worker";
            try
            {
                while (!_disposed)
                {
                    _hasWork.WaitOne();
                    lock (locker)
                    {
                        // The wake-up sent by Dispose finds _method null; the loop then checks
                        // _disposed again and exits without setting _hasResult.
                        if (_method == null)
                            continue;
                        // An exception from the delegate is passed back to the caller of Execute.
                        try
                        {
                            _method();
                        }
                        catch (Exception exc)
                        {
                            _exception = exc;
                        }
                    }
                    _hasResult.Set();
                }
            }
            catch (Exception exc)
            {
                throw (exc);
            }
        }
        /// <summary>
        /// Blocks until the worker has run the method. It must not be called after Dispose or from
        /// the worker thread itself, since nothing would signal _hasResult. Callers on several
        /// threads take turns. An exception from the method is rethrown here.
        /// </summary>
        public void Execute(ThreadStart method)
        {
            if (method == null)
                throw new Exception("single worker method is null");
            lock (executeLocker)
            {
                Exception exc;
                lock (locker)
                {
                    _method = method;
                }
                _hasWork.Set();
                _hasResult.WaitOne();
                lock (locker)
                {
                    _method = null;
                    exc = _exception;
                    _exception = null;
                }
                if (exc != null)
                    throw (exc);
            }
        }
        public void Dispose()
        {
            lock (locker)
            {
                _method = null;
                _disposed = true;
            }
            _hasWork.Set(); // signal a last time in order to return from the main cycle
        }
    }

}
