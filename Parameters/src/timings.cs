/*
 * Keeps process-wide named stopwatches in static parallel lists, where index i of a name list,
 * start list and span list describes one timer. Plain timers add up every start-to-stop interval,
 * while the m-prefixed timers keep only the longest single interval. A timer is created by its
 * first start call and found again by a linear name search; GetTimes formats both kinds, and
 * ClearTimers forgets them all.
 */
using System;
using System.Collections.Generic;

namespace Parameters
{
    public static class timings
    {
        private const string spanformat = @"h\:mm\:ss\.ff"; // good for timespans up to 24 hours
        /// <summary>
        /// The three lists of each kind grow together and must stay the same length, since the
        /// lookups loop over the span list's count but read names.
        /// </summary>
        static List<string> timer_names = new List<string>();
        static List<DateTime> timer_start = new List<DateTime>();
        static List<TimeSpan> timers = new List<TimeSpan>();
        static List<string> mtimer_names = new List<string>();
        static List<DateTime> mtimer_start = new List<DateTime>();
        static List<TimeSpan> mtimers = new List<TimeSpan>();
        public static void ClearTimers()
        {
            timer_names.Clear();
            timer_start.Clear();
            timers.Clear();
            mtimer_names.Clear();
            mtimer_start.Clear();
            mtimers.Clear();
        }
        public static void StartTimer(string name)
        {
            int timer = Timer(name);
            // A new name gets a zero span; a known name only gets a new start time, so its
            // accumulated total carries over to the next run.
            if (timer < 0)
            {
                timer_names.Add(name);
                timer_start.Add(DateTime.Now);
                timers.Add(new TimeSpan(0));
            }
            else
                timer_start[timer] = DateTime.Now;
        }
        public static void mStartTimer(string name)
        {
            int timer = mTimer(name);
            if (timer < 0)
            {
                mtimer_names.Add(name);
                mtimer_start.Add(DateTime.Now);
                mtimers.Add(new TimeSpan(0));
            }
            else
                mtimer_start[timer] = DateTime.Now;
        }
        public static void StopTimer(string name)
        {
            int timer = Timer(name);
            // Stopping an unknown name does nothing; stopping twice without a restart adds the
            // interval from the same start again. Runs of 2 and 3 seconds give 0:00:05.00.
            if (timer >= 0)
                timers[timer] += (DateTime.Now - timer_start[timer]);
        }
        public static void mStopTimer(string name)
        {
            int timer = mTimer(name);
            if (timer >= 0)
            {
                TimeSpan newTime = (DateTime.Now - mtimer_start[timer]);
                // Keeps the longer span, so runs of 2 and 3 seconds report "max name:0:00:03.00".
                if (mtimers[timer] < newTime)
                    mtimers[timer] = newTime;
            }
        }
        public static string GetTimes()
        {
            string times = "";
            for (int i = 0; i < timers.Count; i++)
                times += timer_names[i] + ":" + timers[i].ToString(spanformat) + Environment.NewLine;
            for (int i = 0; i < mtimers.Count; i++)
                times += "max " + mtimer_names[i] + ":" + mtimers[i].ToString(spanformat) + Environment.NewLine;
            return times;
        }
        private static int Timer(string name)
        {
            for (int i = 0; i < timers.Count; i++ )
                if (timer_names[i] == name)
                    return i;
            return -1;
        }
        private static int mTimer(string name)
        {
            for (int i = 0; i < mtimers.Count; i++)
                if (mtimer_names[i] == name)
                    return i;
            return -1;
        }
        public static TimeSpan GetTimespan(string name)
        {
            // Reads only plain timers; a name known only as a max timer gives a zero span.
            for (int i = 0; i < timers.Count; i++)
                if (timer_names[i] == name)
                    return timers[i];
            return new TimeSpan(0);
        }
    }
}
