// Stand-in for System.Management's ManagementObjectSearcher, which works only on Windows (WMI).
// It answers the WQL queries of MetricCollectorManager with this machine's figures, in WMI's units,
// from /proc, /sys, DriveInfo, /etc/init.d and `service --status-all`. Built off Windows only.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        // The last raw sample of each PerfFormattedData class: its rates run from one query to the next.
        private static readonly Dictionary<string, (DateTime Time, Dictionary<string, long[]> Counters)> _lastSamples =
            new Dictionary<string, (DateTime Time, Dictionary<string, long[]> Counters)>();

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        /// <summary>
        /// Get returns a plain List of rows in this stub, while the real searcher returns a
        /// ManagementObjectCollection.
        /// </summary>
        public List<ManagementObject> Get()
        {
            // Only the first WHERE condition is honoured here, with = or != compared as
            // case-insensitive text. Anything after it, such as AND, OR or LIKE, is ignored,
            // unlike real WQL.
            var match = Regex.Match(_query, @"\bFROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(!=|=)\s*'?([^']*)'?)?", RegexOptions.IgnoreCase);
            string className = match.Groups[1].Value;
            // An unlisted class throws NotSupportedException here, where real WMI reports an
            // invalid class with a ManagementException.
            var rows = className switch
            {
                "Win32_Processor" => Processor(),
                "Win32_PerfFormattedData_PerfOS_System" => ProcessorQueue(),
                "Win32_OperatingSystem" => Memory(),
                "Win32_LogicalDisk" => LogicalDisks(),
                "Win32_PerfFormattedData_PerfDisk_PhysicalDisk" => PhysicalDisks(),
                "Win32_PerfFormattedData_Tcpip_NetworkInterface" => NetworkInterfaces(),
                "Win32_Service" => Services(),
                _ => throw new NotSupportedException($"WMI class '{className}' is not supported on this platform")
            };

            if (match.Groups[2].Success)
            {
                string property = match.Groups[2].Value, value = match.Groups[4].Value.Trim();
                bool equal = match.Groups[3].Value == "=";
                rows = rows.Where(row => string.Equals(row.GetValueOrDefault(property)?.ToString(), value,
                    StringComparison.OrdinalIgnoreCase) == equal).ToList();
            }
            return rows.Select(row => new ManagementObject(row)).ToList();
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the real searcher, which releases the WMI
        /// objects it holds.
        /// </summary>
        public void Dispose()
        {
        }

        private static List<Dictionary<string, object>> Processor()
        {
            var cpus = File.ReadAllText("/proc/cpuinfo").Split("\n\n")
                .Select(block => Fields(block.Split('\n'), ':'))
                .Where(cpu => cpu.ContainsKey("processor")).ToList();
            int cores = cpus.Where(cpu => cpu.ContainsKey("core id"))
                .Select(cpu => cpu.GetValueOrDefault("physical id") + "/" + cpu["core id"]).Distinct().Count();

            const string maxFreqPath = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
            int maxClockSpeed = 0;
            if (File.Exists(maxFreqPath))
                maxClockSpeed = (int)(long.Parse(File.ReadAllText(maxFreqPath).Trim()) / 1000);
            else if (cpus.Count > 0 && cpus[0].TryGetValue("cpu MHz", out var mhz))
                maxClockSpeed = (int)double.Parse(mhz, CultureInfo.InvariantCulture);

            // Real Win32_Processor gives one row per socket, with NumberOfCores counted per
            // socket. Here all sockets are folded into a single row.
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    ["Name"] = cpus.FirstOrDefault()?.GetValueOrDefault("model name") ?? "",
                    ["NumberOfCores"] = cores > 0 ? cores : cpus.Count,
                    ["NumberOfLogicalProcessors"] = cpus.Count,
                    ["MaxClockSpeed"] = maxClockSpeed
                }
            };
        }

        private static List<Dictionary<string, object>> ProcessorQueue()
        {
            var stat = Fields(File.ReadLines("/proc/stat"), ' ');
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["ProcessorQueueLength"] = int.Parse(stat["procs_running"]) }
            };
        }

        private static List<Dictionary<string, object>> Memory()
        {
            var kb = Fields(File.ReadLines("/proc/meminfo"), ':')
                .ToDictionary(field => field.Key, field => long.Parse(field.Value.Split(' ')[0]));
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    ["TotalVisibleMemorySize"] = kb["MemTotal"],
                    ["FreePhysicalMemory"] = kb["MemAvailable"],
                    ["TotalVirtualMemorySize"] = kb["MemTotal"] + kb["SwapTotal"],
                    ["FreeVirtualMemory"] = kb["MemAvailable"] + kb["SwapFree"]
                }
            };
        }

        private static List<Dictionary<string, object>> LogicalDisks()
        {
            // Drives that are not ready are skipped here, while Win32_LogicalDisk also lists them
            // with no size. A drive with no root directory gets 0 here, where WMI uses 1. Numbers
            // are stored as int, long or double, while WMI gives unsigned integers, such as UInt64
            // for Size and FreeSpace.
            return DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => new Dictionary<string, object>
            {
                ["DeviceID"] = drive.Name,
                ["VolumeName"] = drive.VolumeLabel,
                ["FileSystem"] = drive.DriveFormat,
                ["Size"] = drive.TotalSize,
                ["FreeSpace"] = drive.TotalFreeSpace,
                ["DriveType"] = drive.DriveType switch
                {
                    DriveType.Removable => 2,
                    DriveType.Fixed => 3,
                    DriveType.Network => 4,
                    DriveType.CDRom => 5,
                    DriveType.Ram => 6,
                    _ => 0
                }
            }).ToList();
        }

        private static List<Dictionary<string, object>> PhysicalDisks()
        {
            // read bytes, written bytes, reads, writes, weighted I/O ms
            var counters = new Dictionary<string, long[]>();
            foreach (var line in File.ReadLines("/proc/diskstats"))
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (Directory.Exists($"/sys/block/{f[2]}/device"))
                    counters[f[2]] = new[] { long.Parse(f[5]) * 512, long.Parse(f[9]) * 512, long.Parse(f[3]), long.Parse(f[7]), long.Parse(f[13]) };
            }

            return RatesSinceLastQuery("Win32_PerfFormattedData_PerfDisk_PhysicalDisk", counters).Select(disk => new Dictionary<string, object>
            {
                ["Name"] = disk.Key,
                ["DiskReadBytesPerSec"] = disk.Value[0],
                ["DiskWriteBytesPerSec"] = disk.Value[1],
                ["DiskReadsPerSec"] = disk.Value[2],
                ["DiskWritesPerSec"] = disk.Value[3],
                ["AvgDiskQueueLength"] = disk.Value[4] / 1000
            }).ToList();
        }

        private static List<Dictionary<string, object>> NetworkInterfaces()
        {
            // sent bytes, received bytes, packets, received errors, sent errors
            var counters = new Dictionary<string, long[]>();
            foreach (var line in File.ReadLines("/proc/net/dev").Skip(2))
            {
                var parts = line.Split(':', 2);
                var f = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
                counters[parts[0].Trim()] = new[] { f[8], f[0], f[1] + f[9], f[2], f[10] };
            }

            return RatesSinceLastQuery("Win32_PerfFormattedData_Tcpip_NetworkInterface", counters).Select(nic => new Dictionary<string, object>
            {
                ["Name"] = nic.Key,
                ["BytesSentPerSec"] = nic.Value[0],
                ["BytesReceivedPerSec"] = nic.Value[1],
                ["BytesTotalPerSec"] = nic.Value[0] + nic.Value[1],
                ["PacketsPerSec"] = nic.Value[2],
                ["PacketsReceivedErrors"] = counters[nic.Key][3],
                ["PacketsOutboundErrors"] = counters[nic.Key][4],
                ["CurrentBandwidth"] = Bandwidth(nic.Key)
            }).ToList();
        }

        private static long Bandwidth(string interfaceName)
        {
            try
            {
                long mbps = long.Parse(File.ReadAllText($"/sys/class/net/{interfaceName}/speed").Trim());
                return mbps > 0 ? mbps * 1000000 : 0;
            }
            catch (Exception)
            {
                return 0; // virtual interfaces have no speed to read
            }
        }

        private static List<Dictionary<string, object>> Services()
        {
            var states = new Dictionary<string, string>();
            using (var status = Process.Start(new ProcessStartInfo("service", "--status-all")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                var errors = status.StandardError.ReadToEndAsync();
                string output = status.StandardOutput.ReadToEnd() + errors.Result;
                status.WaitForExit();
                foreach (Match line in Regex.Matches(output, @"\[ (.) \]\s+(\S+)"))
                {
                    string mark = line.Groups[1].Value;
                    states[line.Groups[2].Value] = mark == "+" ? "Running" : mark == "-" ? "Stopped" : "Unknown";
                }
            }

            var startLinks = Directory.Exists("/etc/rc2.d")
                ? Directory.GetFileSystemEntries("/etc/rc2.d").Select(Path.GetFileName).ToList()
                : new List<string>();

            return Directory.GetFiles("/etc/init.d").Select(path =>
            {
                string name = Path.GetFileName(path);
                var description = File.ReadLines(path).Select(line => Regex.Match(line, @"Short-Description:\s*(.+)"))
                    .FirstOrDefault(header => header.Success);
                return new Dictionary<string, object>
                {
                    ["Name"] = name,
                    ["DisplayName"] = description?.Groups[1].Value.Trim() ?? name,
                    ["State"] = states.GetValueOrDefault(name, "Unknown"),
                    ["StartMode"] = startLinks.Any(link => Regex.IsMatch(link, @"^S\d\d" + Regex.Escape(name) + "$")) ? "Auto" : "Manual"
                };
            }).ToList();
        }

        // Per-second rates of each row's counters since the class's previous query; zeros on its first.
        private static Dictionary<string, double[]> RatesSinceLastQuery(string className, Dictionary<string, long[]> counters)
        {
            var now = DateTime.UtcNow;
            (DateTime Time, Dictionary<string, long[]> Counters) last;
            lock (_lastSamples)
            {
                _lastSamples.TryGetValue(className, out last);
                _lastSamples[className] = (now, counters);
            }

            double seconds = (now - last.Time).TotalSeconds;
            return counters.ToDictionary(row => row.Key, row => row.Value.Select((value, i) =>
                last.Counters != null && last.Counters.TryGetValue(row.Key, out var before) && seconds > 0
                    ? (value - before[i]) / seconds
                    : 0).ToArray());
        }

        private static Dictionary<string, string> Fields(IEnumerable<string> lines, char separator)
        {
            var fields = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                var parts = line.Split(separator, 2);
                if (parts.Length == 2)
                    fields[parts[0].Trim()] = parts[1].Trim();
            }
            return fields;
        }
    }
}
