/*
 * Keeps named interval timers in a shared static dictionary that callers poll: Update must be
 * called regularly to set each timer's flag once more than its interval has passed, and timedOut
 * reads and clears that flag. All times are milliseconds measured from when the class was first
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoltaRex
{
    internal class Timer
    {
        private class TimerContent
        {
            public uint interval;
            public bool timeOut;
            public long lastTimeOut;

            public TimerContent(uint i)
            {
                interval = i;
            }
        }

        private static Dictionary<string, TimerContent> timerCollection;
        private static long _startUpTicks;

        static Timer()
        {
            _startUpTicks = DateTime.UtcNow.Ticks;
            timerCollection = new Dictionary<string, TimerContent>();
        }

        /// <summary>
        /// Adding an existing name keeps the entry but replaces its interval and clears its state,
        /// so the next Update restarts its count.
        /// </summary>
        public static void Add(string timerName, uint interval)
        {
            if (!timerCollection.ContainsKey(timerName))
            {
                timerCollection.Add(timerName, new TimerContent(interval));
            }
            else
            {
                timerCollection[timerName].interval = interval;
                timerCollection[timerName].lastTimeOut = 0;
                timerCollection[timerName].timeOut = false;
            }
        }

        public static void Reset(string timerName)
        {
            if (timerCollection.ContainsKey(timerName))
            {
                // Restarts the countdown from now without clearing a flag that is already set.
                timerCollection[timerName].lastTimeOut = MillisSinceStartup();
            }
        }

        public static void Update()
        {
            long millis = MillisSinceStartup();
            foreach (KeyValuePair<string, Timer.TimerContent> kvp in timerCollection.ToArray())
            {
                // Zero marks a timer that has not started, such as one just added; it starts
                // counting at this Update instead of firing at once.
                if (kvp.Value.lastTimeOut == 0)
                {
                    kvp.Value.lastTimeOut = millis;
                }
                // Fires only when strictly more than the interval has passed: with interval 500
                // and lastTimeOut 1000, millis 1500 does not fire but 1501 does.
                if (kvp.Value.lastTimeOut < millis - kvp.Value.interval)
                {
                    kvp.Value.timeOut = true;
                    kvp.Value.lastTimeOut = millis;
                }
            }
        }

        public static bool timedOut(string timerName)
        {
            bool result = false;
            if (timerCollection.ContainsKey(timerName))
            {
                result = timerCollection[timerName].timeOut;
                // Cleared on read, so each expiry is reported only once, to the first caller that
                // asks.
                timerCollection[timerName].timeOut = false;
            }
            return result;
        }

        public static long MillisSinceStartup()
        {
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds; 25,000,000 ticks is 2500
            // ms.
            return (DateTime.UtcNow.Ticks - _startUpTicks) / 10000;
        }

    }
}
