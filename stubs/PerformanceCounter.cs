// Stand-in for System.Diagnostics.PerformanceCounter, which works only on Windows: answers
// Processor / % Processor Time / _Total from the first line of /proc/stat. Built off Windows only.
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter
    {
        private long _lastBusy;
        private long _lastTotal;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            if (categoryName != "Processor" || counterName != "% Processor Time" || instanceName != "_Total")
                throw new NotSupportedException($"Counter {categoryName}/{counterName}/{instanceName} is not supported on this platform");
        }

        public float NextValue()
        {
            // user nice system idle iowait irq softirq steal; guest time is already counted in user and nice.
            var ticks = File.ReadLines("/proc/stat").First()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            long total = ticks.Sum();
            long busy = total - ticks[3] - ticks[4];

            bool first = _lastTotal == 0;
            long busyDelta = busy - _lastBusy, totalDelta = total - _lastTotal;
            _lastBusy = busy;
            _lastTotal = total;

            return first || totalDelta <= 0 ? 0f : 100f * busyDelta / totalDelta;
        }
    }
}
