/*
 * Measures wall-clock phases: the stopwatch starts on construction, and ShowInfo prints
 * milliseconds since the last Reset without restarting, so successive calls are cumulative.
 */
using System;
using System.Diagnostics;

namespace XmlChangeForXsltUtil
{
    class TimeLogger
    {
        private Stopwatch m_stopwatch = new Stopwatch();

        public TimeLogger()
        {
            Reset();
        }

        public void Reset()
        {
            m_stopwatch.Restart();
        }

        public void ShowInfo(string str)
        {
            // Example: a fill of 120 ms followed by a save of 30 ms prints 120 and then 150.
            Console.WriteLine("{0}: {1} ms", str, m_stopwatch.ElapsedMilliseconds);
        }
    }
}
