using System;
using System.Security.Permissions;
using System.Threading;

namespace CLS.dotnet.driver
{
    /// <summary>
    /// The method dedicated to the realization of the polling operation is created here,
    /// Its have polling thread objects that do polling method jobs and stop/kill that methods.
    /// </summary>
    class CLSManager
    {
        /// <summary>
        /// This field starts at its default value, ThreadState.Running (0), so the worker polls as
        /// soon as it passes its first delay, with no call to setThreadState needed.
        /// </summary>
        ThreadState _threadState;
        /// <summary>
        /// Volatile so the worker loop sees the flag set by Stop or Start on another thread.
        /// </summary>
        private volatile bool terminate = false;
        Thread _pollingThread;
       
        CLSdriver _device;
       
        void doPolling()
        {
            // A background worker, so a device left open does not keep the process alive.
            Thread.CurrentThread.IsBackground = true;
            // Initial delay of 500 ms before the first poll.
            Thread.Sleep(500);
            while (!terminate)
            {
                try {
                    // Spaces polls about 80 ms apart, so at most about 12 per second.
                    Thread.Sleep(80);
                    if (_threadState == ThreadState.Running)
                    {
                        _device.Poll();
                    }
                    else if (_threadState == ThreadState.SuspendRequested)
                    {
                        Helpers.Log.Log.WriteLine("Suspended");
                        // The worker waits here and runs the next line only after Start (or Stop)
                        // lifts the request; then it marks itself Running again.
                        while (_threadState == ThreadState.SuspendRequested && !terminate) Thread.Sleep(80);
                        Helpers.Log.Log.WriteLine("Resume");
                        _threadState = ThreadState.Running;
                    }
                }
                catch (Exception ex)
                {

                    // Any polling error is logged and the loop carries on until terminate is set.
                    Helpers.Log.Log.WriteLine("Device CLS Exception, no action can be taken {0}", ex.ToString());
                }
            }

        }
      
        /// <summary>
        /// This method performs the polling start operation.
        /// It resumes the polling thread when it is suspended, otherwise it starts it.
        /// </summary>
        public void Start()
        {
            terminate = false;
            _threadState = ThreadState.Running;
            Helpers.Log.Log.WriteLine("Start");
            // A waiting worker resumes by itself once the state is Running, and a thread can be
            // started only once: an ended worker is replaced, a live one is left running.
            if (_pollingThread.ThreadState == System.Threading.ThreadState.Stopped)
                _pollingThread = new Thread(new ThreadStart(doPolling));
            if (_pollingThread.ThreadState == ThreadState.Unstarted)
                _pollingThread.Start();
        }
      
        /// <summary>
        /// This method stops the polling thread and, when waiting for it,
        /// interrupts the polling thread if it has not ended in time.
        /// </summary>
        /// <param name="waitforstop">Wait for the polling thread to end, interrupting it after the timeout.</param>
       
        [SecurityPermissionAttribute(SecurityAction.Demand, ControlThread = true)]
        public void Stop(bool waitforstop = true)
        {
            // Only a started worker that has not ended is stopped: Join throws on an unstarted thread.
            if (_pollingThread.IsAlive)
            {
                terminate = true;
                if (waitforstop)
                {
                    // Gives the worker up to 3000 ms to see terminate before it is interrupted.
                    _pollingThread?.Join(3000);
                    if (_pollingThread.ThreadState != ThreadState.Stopped)
                        _pollingThread.Interrupt();
                }
                Thread.Sleep(1000);
            }
            else
                Thread.Sleep(500);
           
          Helpers.Log.Log.WriteLine("Stop");
        }

      
        public CLSManager(ref CLSdriver device)
        {
            _device = device;

            _pollingThread = new Thread(new ThreadStart(doPolling));
           
        }

       

        /// <summary>
        /// This method updates the requested state of the polling process.
        /// </summary>
        /// <param name="state">The requested polling state.</param>
        internal void setThreadState(ThreadState state)
        {
            Helpers.Log.Log.WriteLine("setThreadState {0}", state);
            _threadState = state;
            // The 1000 ms pause spans many 80 ms loop passes, so the worker has time to act on the
            // new state.
            Thread.Sleep(1000);
        }
        /// <summary>
        /// This method requests the suspension of the polling thread when it is running, that is
        /// started and not ended (it is mostly sleeping between polls, and it is a background thread).
        /// </summary>
        public void Suspend()
        {
            if (_pollingThread.IsAlive)
            {
                setThreadState(ThreadState.SuspendRequested);
            }

        }
        /// <summary>
        /// This method waits for the polling thread to end, up to the given timeout.
        /// </summary>
        /// <param name="timeout">The timeout in milliseconds.</param>

        public void Join(int timeout)
        {
            // Join throws ThreadStateException on a thread that was never started, so that case is
            // skipped.
            if (_pollingThread.ThreadState != ThreadState.Unstarted)
                _pollingThread?.Join(timeout);
        }
        /// <summary>
        /// This method returns the state of the polling thread.
        /// </summary>

        public ThreadState State()
        {
            return _pollingThread.ThreadState;
        }

    }
}
