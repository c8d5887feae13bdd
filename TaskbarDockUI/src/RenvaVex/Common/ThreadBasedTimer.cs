/*
 * Fires a Tick event at a fixed interval, either through a Windows Forms timer on the UI thread or
 * from a dedicated background thread when RunAsRegularTimer is false. In thread mode, Enabled
 * starts a new thread that loops sleeping for Interval and raising Tick. Disabling only clears the
 * field that the thread compares itself against, so the loop ends after its current sleep. Tick
 * handlers run on whichever thread fires them, so in thread mode they are not on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace RenvaVex.Common
{
    public class ThreadBasedTimer : IDisposable
    {
        public const int DefaultInterval = 1000;
        Semaphore ReadyToStart = new Semaphore(0,1);
        /// <summary>
        /// Read at each Enabled get or set, so it should be chosen before the timer is started.
        /// </summary>
        public bool RunAsRegularTimer = false;
        Thread RunningTimerThread = null;
        System.Windows.Forms.Timer RegularTimer = null;
        int _Interval = DefaultInterval;
        EventHandler _Tick;
        
        public ThreadBasedTimer()
        {
            RegularTimer = new System.Windows.Forms.Timer();
            // Forwards the Forms timer's tick as a Tick from this object.
            RegularTimer.Tick += new EventHandler((o,e)=>
            {
                if (_Tick != null)
                    _Tick(this, new EventArgs());
            });
        }


        public bool Enabled
        {
            get
            {
                if (RunAsRegularTimer)
                    return RegularTimer.Enabled;
                else
                    return RunningTimerThread != null;
            }

            set
            {
                if (RunAsRegularTimer)
                {
                    RegularTimer.Enabled = value;
                }
                else if (value)
                {
                    // In thread mode a running thread is never started twice.
                    if (Enabled == value)//already enabled, break
                        return;
                    RunningTimerThread = new Thread(ThreadProc) { IsBackground = true };
                    RunningTimerThread.Start();
                }
                else
                {
                    //Stop it
                    RunningTimerThread = null;
                }
                
            }
        }

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;
        }

        void ThreadProc()
        {
            TaskbarDock.Error.RunWithErrorLogging(ThreadProcInternal);
            // A thread ended by a throwing Tick clears itself, so Enabled reads false and Start
            // starts a new one.
            Interlocked.CompareExchange(ref RunningTimerThread, null, Thread.CurrentThread);
        }

        void ThreadProcInternal()
        {
            Thread.Sleep(1);
            // Each thread runs only while it is the current RunningTimerThread, so replacing or
            // clearing the field ends older threads.
            while (Thread.CurrentThread == RunningTimerThread)
            {
                Thread.Sleep(Interval);
                // Checked again after the sleep, so a timer stopped during the wait does not fire
                // one extra Tick.
                if (Thread.CurrentThread != RunningTimerThread)
                    return;
                if (_Tick != null)
                    _Tick(this, new EventArgs());
            }
        }

        public int Interval
        {
            get
            {
                return _Interval;
            }
            set
            {
                _Interval = value;
                // Both modes get the new interval. The thread reads it at its next sleep, and the
                // Forms timer rejects values below 1.
                RegularTimer.Interval = value;
            }
        }

        public event EventHandler Tick
        {
            add
            {
                EventHandler _oldvalue, _newvalue;
                // Handlers are added and removed with a compare-and-swap loop, so concurrent
                // changes from several threads are not lost.
                do
                {
                    _oldvalue = _Tick;
                    _newvalue = (EventHandler)Delegate.Combine(_oldvalue, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _Tick, _newvalue, _oldvalue) != _oldvalue);
            }
            remove
            {
                EventHandler _oldvalue, _newvalue;
                do
                {
                    _oldvalue = _Tick;
                    _newvalue = (EventHandler)Delegate.Remove(_oldvalue, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _Tick, _newvalue, _oldvalue) != _oldvalue);
            }
        }

        public virtual void Dispose()
        {
            // Stops the timer in either mode and drops every handler, so a thread still sleeping
            // will not raise Tick again.
            Enabled = false;
            _Tick = null;
            RegularTimer.Dispose();
            ReadyToStart.Close();
        }
    }
}
