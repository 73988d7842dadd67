/*
 * Runs rendering on one background thread driven by a ManualResetEventSlim. Update sets the event;
 * the thread wakes, resets the event and raises OnRender on itself, so several Updates before it
 * wakes produce a single render. Stop cancels the token, which ends the wait with
 * OperationCanceledException and stops the loop, and then joins the thread. Start does nothing
 * while a thread exists.
 */
using System;
using System.Linq;

using System.Threading;

namespace ScrollZoomWindow
{
    class RenderThread
    {
        private Thread _thread;
        private volatile bool _isRunning;
        CancellationTokenSource _cancel;

        public void Update()
        {
            _waitHandle.Set();
        }

        public void Start()
        {
            // Render用スレッドの開始
            if (_thread != null)
                return;

            _waitHandle.Reset();
            _cancel = new CancellationTokenSource();

            _thread = new Thread(ThreadFunc);
            _thread.Start();
            _isRunning = true;
        }

        private void ThreadFunc()
        {
            try
            {
                while (true)
                {
                    _waitHandle.Wait(_cancel.Token);

                    // The event is reset before OnRender is raised, so an Update that arrives
                    // during a render triggers another pass.
                    _waitHandle.Reset();

                    if (OnRender != null)
                        OnRender(this, null);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        public void Stop()
        {
            if (_thread == null)
                return;

            // Must not be called from an OnRender handler, because Join would then wait on the
            // thread that is running it.
            _cancel.Cancel();
            //ホストスレッドが完了するまで待機
            _thread.Join();
            this._thread = null;
            this._isRunning = false;
        }

        public event EventHandler OnRender;
        public bool IsRunning { get { return _isRunning; } }

        private ManualResetEventSlim _waitHandle = new ManualResetEventSlim();
    }
}
