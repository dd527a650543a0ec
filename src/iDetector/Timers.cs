using System;
using System.Threading;
using System.Windows.Threading;

namespace iDetector
{
    /// <summary>
    /// Periodic timer that calls back on a worker thread. The next tick is armed after the callback
    /// returns, so ticks never overlap, and a TimerInterval set inside the callback applies at once.
    /// </summary>
    public class MMTimer : IDisposable
    {
        private readonly object mLocker = new object();
        private readonly Timer mTimer;
        private readonly Action mCallback;
        private readonly bool mPeriodic;
        private int mInterval;
        private bool mStopped = true;
        private bool mClosed;

        public MMTimer(int ms, Action callback) : this(ms, callback, true)
        {
        }

        protected MMTimer(int ms, Action callback, bool periodic)
        {
            mInterval = ms;
            mCallback = callback;
            mPeriodic = periodic;
            mTimer = new Timer(OnTick);
        }

        public int TimerInterval
        {
            get { return mInterval; }
            set
            {
                lock (mLocker)
                {
                    mInterval = value;
                    Arm(value);
                }
            }
        }

        public bool IsTimerStoped
        {
            get { return mStopped; }
        }

        public void Start()
        {
            lock (mLocker)
            {
                mStopped = false;
                Arm(mInterval);
            }
        }

        public void Stop()
        {
            lock (mLocker)
            {
                mStopped = true;
                Arm(Timeout.Infinite);
            }
        }

        public void Close()
        {
            lock (mLocker)
            {
                mStopped = true;
                mClosed = true;
                mTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void Arm(int dueTime)
        {
            if (!mClosed && (!mStopped || dueTime == Timeout.Infinite))
            {
                mTimer.Change(dueTime, Timeout.Infinite);
            }
        }

        private void OnTick(object state)
        {
            lock (mLocker)
            {
                if (mStopped)
                {
                    return;
                }
                // A one-shot timer counts as stopped once it fires; its callback may start it again.
                mStopped = !mPeriodic;
            }
            mCallback();
            if (mPeriodic)
            {
                lock (mLocker)
                {
                    Arm(mInterval);
                }
            }
        }
    }

    /// <summary>
    /// Fires once, ms after each Start; a Start before it fires restarts the delay.
    /// </summary>
    public class DelayTimer : MMTimer
    {
        public DelayTimer(int ms, Action callback) : base(ms, callback, false)
        {
        }
    }

    /// <summary>
    /// Periodic timer that ticks on the UI thread. Start and Stop may be called from any thread.
    /// </summary>
    public class UITimer : IDisposable
    {
        private readonly DispatcherTimer mTimer;

        public UITimer(DispatcherPriority priority, int ms, Action callback)
        {
            mTimer = new DispatcherTimer(priority);
            mTimer.Interval = TimeSpan.FromMilliseconds(ms);
            mTimer.Tick += (sender, e) => callback();
        }

        public UITimer(int ms, Action callback) : this(DispatcherPriority.Background, ms, callback)
        {
        }

        public void Start()
        {
            OnUIThread(mTimer.Start);
        }

        public void Stop()
        {
            OnUIThread(mTimer.Stop);
        }

        public void Close()
        {
            Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnUIThread(Action action)
        {
            if (mTimer.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                mTimer.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
