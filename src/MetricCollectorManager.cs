/*
 * Collects Windows host metrics on a timer and serves them from an in-memory snapshot.
 * StartBackgroundCollection primes the CPU counter. Then, every CollectionIntervalMs, it builds a
 * fresh dictionary of the enabled categories and swaps it into _cachedMetrics under _cacheLock,
 * and GetCachedMetrics copies from it under the same lock. Each category collector fills in
 * defaults first and catches its own failures, so a failed WMI query or counter leaves zeros or
 * empty lists rather than dropping the category. Until the first cycle finishes, the snapshot is
 * empty.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace TorbeLor
{
    public class MetricCollectorManager
    {
        private readonly ILogger<MetricCollectorManager> _logger;
        private readonly AgentConfig _config;
        private PerformanceCounter _cpuCounter;
        /// <summary>
        /// Set only by InitializeCounters. While it is false, CollectCpu never touches _cpuCounter,
        /// and usagePercent stays 0.0.
        /// </summary>
        private bool _countersInitialized = false;

        /// <summary>
        /// Replaced whole each cycle and never changed in place, so the copies handed out by
        /// GetCachedMetrics hold a consistent set.
        /// </summary>
        private Dictionary<string, object> _cachedMetrics = new Dictionary<string, object>();
        private readonly object _cacheLock = new object();

        public MetricCollectorManager(ILogger<MetricCollectorManager> logger, AgentConfig config)
        {
            _logger = logger;
            _config = config;
        }

        public async Task StartBackgroundCollection(CancellationToken ct)
        {
            // Yields so the caller gets control back before counter setup and the first
            // collection, which run synchronously.
            await Task.Yield();

            InitializeCounters();

            _logger.LogInformation("Background metric collection started (interval: {Ms}ms)", _config.CollectionIntervalMs);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Collected outside the lock, so readers block only for the reference swap and
                    // not for the WMI queries.
                    var metrics = CollectAllMetrics();
                    lock (_cacheLock)
                    {
                        _cachedMetrics = metrics;
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the previous snapshot stays in place until a later cycle
                    // succeeds.
                    _logger.LogError(ex, "Error collecting metrics");
                }

                // Cancellation during the wait ends the loop at once, instead of after a full
                // interval.
                try { await Task.Delay(_config.CollectionIntervalMs, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Returns a shallow copy so callers can serialize it while the next cycle runs. Names are
        /// lowercased and matched against the cached keys, and missing or disabled ones are
        /// skipped: ["CPU", "disk", "gpu"] gives only cpu and disk.
        /// </summary>
        public Dictionary<string, object> GetCachedMetrics(string[] categories = null)
        {
            lock (_cacheLock)
            {
                if (categories == null || categories.Length == 0)
                    return new Dictionary<string, object>(_cachedMetrics);

                var result = new Dictionary<string, object>();
                foreach (var cat in categories)
                {
                    var key = cat.ToLower();
                    if (_cachedMetrics.ContainsKey(key))
                        result[key] = _cachedMetrics[key];
                }
                return result;
            }
        }

        private void InitializeCounters()
        {
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A rate counter's first NextValue has no earlier sample to compare with and
                // returns 0. This priming read lets the first collection report a real figure.
                _cpuCounter.NextValue();
                _countersInitialized = true;
                _logger.LogInformation("Performance counters initialized");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize PerformanceCounters, using WMI fallback");
                _countersInitialized = false;
            }
        }

        private Dictionary<string, object> CollectAllMetrics()
        {
            var result = new Dictionary<string, object>();
            // Names must match exactly in lowercase, because List.Contains is case-sensitive: a
            // configured "CPU" enables nothing.
            var enabled = _config.EnabledCollectors;

            if (enabled.Contains("cpu")) result["cpu"] = CollectCpu();
            if (enabled.Contains("memory")) result["memory"] = CollectMemory();
            if (enabled.Contains("disk")) result["disk"] = CollectDisk();
            if (enabled.Contains("network")) result["network"] = CollectNetwork();
            if (enabled.Contains("process")) result["process"] = CollectProcesses();
            if (enabled.Contains("service")) result["service"] = CollectServices();

            return result;
        }

        private object CollectCpu()
        {
            // Both core counts start at Environment.ProcessorCount and are replaced only when WMI
            // reports a positive sum.
            var result = new Dictionary<string, object>
            {
                ["processorName"] = "",
                ["physicalCores"] = Environment.ProcessorCount,
                ["logicalProcessors"] = Environment.ProcessorCount,
                ["maxClockSpeedMHz"] = 0,
                ["usagePercent"] = 0.0,
                ["processorQueueLength"] = 0
            };

            if (_countersInitialized)
            {
                try
                {
                    // Each read measures usage since the previous read, which here is roughly one
                    // collection interval.
                    result["usagePercent"] = Math.Round(_cpuCounter.NextValue(), 1);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("CPU counter read failed: {Msg}", ex.Message);
                }
            }

            try
            {
                int physicalCores = 0, logicalProcessors = 0;
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                {
                    // Cores are summed over all processor rows, so two 8-core sockets give 16. The
                    // name and clock speed come from the last row.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        result["processorName"] = (obj["Name"]?.ToString() ?? "").Trim();
                        physicalCores += Convert.ToInt32(obj["NumberOfCores"] ?? 0);
                        logicalProcessors += Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? 0);
                        result["maxClockSpeedMHz"] = Convert.ToInt32(obj["MaxClockSpeed"] ?? 0);
                    }
                }
                if (physicalCores > 0) result["physicalCores"] = physicalCores;
                if (logicalProcessors > 0) result["logicalProcessors"] = logicalProcessors;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WMI Win32_Processor failed: {Msg}", ex.Message);
            }

            // A failure here is ignored without logging and leaves processorQueueLength at 0.
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessorQueueLength FROM Win32_PerfFormattedData_PerfOS_System"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        result["processorQueueLength"] = Convert.ToInt32(obj["ProcessorQueueLength"] ?? 0);
                    }
                }
            }
            catch { }

            return result;
        }

        private object CollectMemory()
        {
            // All fields start at 0.0, so the reply has the same shape when WMI fails.
            var result = new Dictionary<string, object>
            {
                ["totalPhysicalMB"] = 0.0,
                ["availableMB"] = 0.0,
                ["usedMB"] = 0.0,
                ["usagePercent"] = 0.0,
                ["totalVirtualMB"] = 0.0,
                ["freeVirtualMB"] = 0.0
            };

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT TotalVisibleMemorySize, FreePhysicalMemory, TotalVirtualMemorySize, FreeVirtualMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // WMI reports these in KB: a total of 16,777,216 and 4,194,304 free give
                        // 16384 MB total, 4096 available, 12288 used and 75.0 percent.
                        double totalKB = Convert.ToDouble(obj["TotalVisibleMemorySize"] ?? 0);
                        double freeKB = Convert.ToDouble(obj["FreePhysicalMemory"] ?? 0);
                        double usedKB = totalKB - freeKB;

                        result["totalPhysicalMB"] = Math.Round(totalKB / 1024, 0);
                        result["availableMB"] = Math.Round(freeKB / 1024, 0);
                        result["usedMB"] = Math.Round(usedKB / 1024, 0);
                        // The guard keeps a zero total from dividing by zero.
                        result["usagePercent"] = totalKB > 0 ? Math.Round((usedKB / totalKB) * 100, 1) : 0;
                        // The virtual figures are also in KB and are converted to MB the same way.
                        result["totalVirtualMB"] = Math.Round(Convert.ToDouble(obj["TotalVirtualMemorySize"] ?? 0) / 1024, 0);
                        result["freeVirtualMB"] = Math.Round(Convert.ToDouble(obj["FreeVirtualMemory"] ?? 0) / 1024, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WMI Win32_OperatingSystem (memory) failed: {Msg}", ex.Message);
            }

            return result;
        }

        private object CollectDisk()
        {
            var volumes = new List<Dictionary<string, object>>();
            var diskIO = new List<Dictionary<string, object>>();

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        double size = Convert.ToDouble(obj["Size"] ?? 0);
                        double free = Convert.ToDouble(obj["FreeSpace"] ?? 0);
                        // Volumes that report no size are skipped, which also keeps the percentage
                        // below from dividing by zero.
                        if (size <= 0) continue;

                        // Byte counts are divided by 1024 cubed: 500 GiB total with 125 GiB free
                        // gives 375.0 used GB and 75.0 percent.
                        volumes.Add(new Dictionary<string, object>
                        {
                            ["drive"] = obj["DeviceID"]?.ToString() ?? "",
                            ["label"] = obj["VolumeName"]?.ToString() ?? "",
                            ["fileSystem"] = obj["FileSystem"]?.ToString() ?? "",
                            ["totalGB"] = Math.Round(size / (1024.0 * 1024 * 1024), 1),
                            ["freeGB"] = Math.Round(free / (1024.0 * 1024 * 1024), 1),
                            ["usedGB"] = Math.Round((size - free) / (1024.0 * 1024 * 1024), 1),
                            ["usagePercent"] = Math.Round(((size - free) / size) * 100, 1)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WMI Win32_LogicalDisk failed: {Msg}", ex.Message);
            }

            try
            {
                // The WHERE clause drops the _Total row, so only individual physical disks are
                // listed.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DiskReadBytesPerSec, DiskWriteBytesPerSec, DiskReadsPerSec, DiskWritesPerSec, AvgDiskQueueLength " +
                    "FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name != '_Total'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        diskIO.Add(new Dictionary<string, object>
                        {
                            ["name"] = obj["Name"]?.ToString() ?? "",
                            ["readBytesPerSec"] = Convert.ToInt64(obj["DiskReadBytesPerSec"] ?? 0),
                            ["writeBytesPerSec"] = Convert.ToInt64(obj["DiskWriteBytesPerSec"] ?? 0),
                            ["readIOPS"] = Convert.ToInt64(obj["DiskReadsPerSec"] ?? 0),
                            ["writeIOPS"] = Convert.ToInt64(obj["DiskWritesPerSec"] ?? 0),
                            ["avgQueueLength"] = Convert.ToDouble(obj["AvgDiskQueueLength"] ?? 0)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Disk I/O collection failed: {Msg}", ex.Message);
            }

            // Both lists are returned even when empty, so clients always find the volumes and
            // diskIO keys.
            return new Dictionary<string, object> { ["volumes"] = volumes, ["diskIO"] = diskIO };
        }

        private object CollectNetwork()
        {
            var interfaces = new List<Dictionary<string, object>>();

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, BytesSentPerSec, BytesReceivedPerSec, BytesTotalPerSec, PacketsPerSec, " +
                    "PacketsReceivedErrors, PacketsOutboundErrors, CurrentBandwidth FROM Win32_PerfFormattedData_Tcpip_NetworkInterface"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // CurrentBandwidth is in bits per second, while the traffic counters are
                        // in bytes per second; hence the × 8 below.
                        double bandwidth = Convert.ToDouble(obj["CurrentBandwidth"] ?? 0);
                        double totalBytes = Convert.ToDouble(obj["BytesTotalPerSec"] ?? 0);
                        long sentBytes = Convert.ToInt64(obj["BytesSentPerSec"] ?? 0);
                        long recvBytes = Convert.ToInt64(obj["BytesReceivedPerSec"] ?? 0);

                        // Interfaces with no reported bandwidth and no traffic are left out.
                        if (bandwidth <= 0 && sentBytes == 0 && recvBytes == 0) continue;

                        // A 1,000,000,000 bps link moving 12,500,000 bytes per second gives
                        // speedMbps 1000 and a bandwidthUsagePercent of 12,500,000 × 8 ÷ 1e9 × 100
                        // = 10.0. errorsPerSec adds the received and outbound error counters
                        // together.
                        interfaces.Add(new Dictionary<string, object>
                        {
                            ["name"] = obj["Name"]?.ToString() ?? "",
                            ["speedMbps"] = Math.Round(bandwidth / 1000000, 0),
                            ["sentBytesPerSec"] = sentBytes,
                            ["receivedBytesPerSec"] = recvBytes,
                            ["totalBytesPerSec"] = Convert.ToInt64(obj["BytesTotalPerSec"] ?? 0),
                            ["bandwidthUsagePercent"] = bandwidth > 0 ? Math.Round((totalBytes * 8.0 / bandwidth) * 100, 1) : 0,
                            ["packetsPerSec"] = Convert.ToInt64(obj["PacketsPerSec"] ?? 0),
                            ["errorsPerSec"] = Convert.ToInt64(obj["PacketsReceivedErrors"] ?? 0) + Convert.ToInt64(obj["PacketsOutboundErrors"] ?? 0)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WMI NetworkInterface failed: {Msg}", ex.Message);
            }

            return new Dictionary<string, object> { ["interfaces"] = interfaces };
        }

        private object CollectProcesses()
        {
            var result = new Dictionary<string, object>
            {
                ["totalProcesses"] = 0,
                ["topByMemory"] = new List<Dictionary<string, object>>()
            };

            try
            {
                var processes = Process.GetProcesses();
                var topList = new List<Dictionary<string, object>>();
                foreach (var p in processes)
                {
                    // A process whose properties throw, for example because it has exited, is
                    // skipped on its own without ending the whole scan.
                    try
                    {
                        topList.Add(new Dictionary<string, object>
                        {
                            ["name"] = p.ProcessName,
                            ["pid"] = p.Id,
                            ["memoryMB"] = Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1)
                        });
                    }
                    catch { }
                }
                // The total counts every process returned, including any skipped above.
                result["totalProcesses"] = processes.Length;
                // Sorted by working set in MB, largest first, keeping at most 10 entries.
                result["topByMemory"] = topList
                    .OrderByDescending(x => Convert.ToDouble(x["memoryMB"]))
                    .Take(10)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Process collection failed: {Msg}", ex.Message);
            }

            return result;
        }

        private object CollectServices()
        {
            var services = new List<Dictionary<string, object>>();

            try
            {
                // Only services whose name or display name contains one of these keywords, in any
                // case, are reported. For example, a name containing "sql" matches.
                var dbKeywords = new[] { "SQL", "Oracle", "MySQL", "Maria", "Postgres", "MSSQL", "Mongo" };
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DisplayName, State, StartMode FROM Win32_Service"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = obj["Name"]?.ToString() ?? "";
                        var display = obj["DisplayName"]?.ToString() ?? "";

                        bool isDb = dbKeywords.Any(k =>
                            name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            display.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (isDb)
                        {
                            services.Add(new Dictionary<string, object>
                            {
                                ["name"] = name,
                                ["displayName"] = display,
                                ["status"] = obj["State"]?.ToString() ?? "",
                                ["startMode"] = obj["StartMode"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WMI Win32_Service failed: {Msg}", ex.Message);
            }

            // The list is returned even when empty, so clients always find the services key.
            return new Dictionary<string, object> { ["services"] = services };
        }
    }
}
