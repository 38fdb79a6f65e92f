/*
 * Wraps Android's CountDownTimer so callers can subscribe to C# events instead of subclassing.
 * OnTick raises TimerTick with the remaining milliseconds in a TimerTickEventArgs, and OnFinish
 * raises TimerExpired when the countdown ends. Either event is skipped when nothing is subscribed.
 */
using System;
using Android.OS;

namespace Mobile.Android
{
    public class MyCountDownTimer : CountDownTimer
    {
        /// <summary>
        /// Both values are milliseconds and go unchanged to the Android base timer, which calls
        /// OnTick once every interval until totalTime has elapsed.
        /// </summary>
        public MyCountDownTimer(long totalTime, long interval)
            : base(totalTime, interval)
        {
        }

        public event EventHandler TimerExpired;
        public event EventHandler TimerTick;

        public override void OnFinish()
        {
            if (TimerExpired != null)
            {
                TimerExpired(this, EventArgs.Empty);
            }
        }

        public override void OnTick(long millisUntilFinished)
        {
            if (TimerTick != null) 
            {
                TimerTick(this, new TimerTickEventArgs(millisUntilFinished));
            }
        }

        /// <summary>
        /// Carries the remaining time of one tick, in milliseconds, as given by the base timer.
        /// </summary>
        public class TimerTickEventArgs : EventArgs
        {
            private readonly long _millisUntilFinished;

            public TimerTickEventArgs(long millisUntilFinished)
            {
                _millisUntilFinished = millisUntilFinished;
            }

            public long MillisUntilFinished
            {
                get { return _millisUntilFinished; }
            }
        }
    }
}
