/*
 * Measures update durations through string commands: Start counts an update and stamps the time,
 * Stop adds the elapsed time and recomputes the average, and Reset clears the totals. Any other
 * string, including a different case, is ignored.
 */
using System;

namespace Xmltv
{
    internal class UpdateTimer
    {
        private int nbrOfUpdates;
        private TimeSpan timeSpanAllUpdates;
        private TimeSpan timeSpanPerUpdate;
        private DateTime startTime;

        public int NbrOfUpdates
        {
            get { return nbrOfUpdates; }
            set { nbrOfUpdates = value; }
        }

        public TimeSpan TimeSpanAllUpdates
        {
            get { return timeSpanAllUpdates; }
        }

        public TimeSpan TimeSpanPerUpdate
        {
            get { return timeSpanPerUpdate; }
        }

        public UpdateTimer()
        {
        }

        public void HandleCommand(string command)
        {
            if (command == "Start")
            {
                nbrOfUpdates++;
                startTime = DateTime.Now;
            }
            else if (command == "Stop")
            {
                timeSpanAllUpdates += DateTime.Now.Subtract(startTime);
                // The average is total ticks divided by the count, so 90 s over 3 updates gives 30
                // s; a Stop while the count is zero throws DivideByZeroException.
                timeSpanPerUpdate = new TimeSpan((timeSpanAllUpdates.Ticks / nbrOfUpdates));
            }
            else if (command == "Reset")
            {
                // Leaves timeSpanPerUpdate at its last value; only the count and the total are
                // cleared.
                nbrOfUpdates = 0;
                timeSpanAllUpdates = new TimeSpan(0L);
            }
        }
    }
}
