/*
 * Starts an agent with one collector enabled and compares its report with the machine itself:
 * /proc/cpuinfo, /proc/meminfo, the service command, or load the test generates. WhileLoaded keeps
 * a load running on another thread while WaitForMetrics polls get_metrics, so rate figures can be
 * caught above zero. When a condition never holds, polling stops after ten seconds and the
 * assertions run against the last answer.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorbeLor.Tests
{
    public class MetricCollectorTests
    {
        /// <summary>
        /// Only the given category is collected, so each test waits on and checks a single
        /// collector.
        /// </summary>
        private static TestAgent AgentCollecting(string category) =>
            new TestAgent(config => config.EnabledCollectors = new List<string> { category });

        // Runs the load on another thread while the agent is asked until the condition holds.
        private static JToken WhileLoaded(TestAgent agent, string category, Action load, Func<JToken, bool> condition)
        {
            using (var stop = new CancellationTokenSource())
            {
                var loader = Task.Run(() =>
                {
                    while (!stop.IsCancellationRequested) load();
                });
                // Cancelling and then waiting on the loader ends the load before returning, so it
                // cannot run into the assertions or the next test. An exception from the load
                // surfaces here through Wait.
                var metrics = agent.WaitForMetrics(category, condition);
                stop.Cancel();
                loader.Wait();
                return metrics;
            }
        }

        [Fact]
        public void CpuDescribesThisMachineAndItsUsageRisesWhileACoreIsBusy()
        {
            using (var agent = AgentCollecting("cpu"))
            {
                // The empty load makes the loader loop spin, keeping one core busy until usage
                // reaches 30%. The spinning thread also counts as a running process for
                // processorQueueLength.
                var cpu = WhileLoaded(agent, "cpu", () => { }, metrics => (double)metrics["usagePercent"] >= 30);

                // The expected name is the first model name line of /proc/cpuinfo, with the text
                // after the colon trimmed.
                string modelName = File.ReadLines("/proc/cpuinfo").First(line => line.StartsWith("model name")).Split(':')[1].Trim();
                Assert.Equal(modelName, (string)cpu["processorName"]);
                Assert.Equal(Environment.ProcessorCount, (int)cpu["logicalProcessors"]);
                Assert.InRange((int)cpu["physicalCores"], 1, Environment.ProcessorCount);
                Assert.True((int)cpu["maxClockSpeedMHz"] > 0);
                Assert.True((double)cpu["usagePercent"] >= 30, $"usage {cpu["usagePercent"]}% with a core busy");
                Assert.True((int)cpu["processorQueueLength"] >= 1);
            }
        }

        [Fact]
        public void MemoryIsReadFromMeminfo()
        {
            using (var agent = AgentCollecting("memory"))
            {
                var memory = agent.WaitForMetrics("memory", metrics => true);

                // MemTotal is the first line of /proc/meminfo, in kB. Dividing by 1024 and
                // rounding gives the expected MB, for example 16384000 kB to 16000 MB.
                long memTotalKB = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                Assert.Equal(Math.Round(memTotalKB / 1024.0), (double)memory["totalPhysicalMB"]);
                // Used plus available may differ from total by up to 1 MB, because each figure is
                // rounded on its own.
                Assert.InRange((double)memory["usedMB"] + (double)memory["availableMB"] - (double)memory["totalPhysicalMB"], -1, 1);
                Assert.InRange((double)memory["usagePercent"], 0.1, 100);
                Assert.True((double)memory["totalVirtualMB"] >= (double)memory["totalPhysicalMB"]);
            }
        }

        [Fact]
        public void DiskHasTheRootVolumeAndItsWriteRateRisesWhileAFileIsSynced()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // DeleteOnClose removes the temp file when the stream closes. Because the file is
            // opened before the agent, it is disposed after the agent.
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
            using (var agent = AgentCollecting("disk"))
            {
                var block = new byte[1 << 20];
                // Each pass rewrites the same 1 MiB block at offset 0, and Flush(true) forces it
                // through to the device, so write counters rise without the file growing. The 50
                // ms pause spaces the passes out.
                var disk = WhileLoaded(agent, "disk", () =>
                    {
                        file.Position = 0;
                        file.Write(block);
                        file.Flush(true);
                        Thread.Sleep(50);
                    },
                    metrics => metrics["diskIO"].Any(io => (long)io["writeBytesPerSec"] > 0));

                // Exactly one volume must be mounted at /, and no tmpfs mount may appear in the
                // list.
                var root = disk["volumes"].Single(volume => (string)volume["drive"] == "/");
                Assert.DoesNotContain(disk["volumes"], volume => (string)volume["fileSystem"] == "tmpfs");
                Assert.True((double)root["totalGB"] > 0);
                // Used plus free must match total within 0.15 GB, allowing for separately rounded
                // figures.
                Assert.InRange((double)root["usedGB"] + (double)root["freeGB"] - (double)root["totalGB"], -0.15, 0.15);
                Assert.Contains(disk["diskIO"], io => (long)io["writeBytesPerSec"] > 0 && (long)io["writeIOPS"] > 0);
            }
        }

        [Fact]
        public void NetworkListsTheInterfacesThatCarriedTraffic()
        {
            using (var agent = AgentCollecting("network"))
            {
                var network = agent.WaitForMetrics("network", metrics => metrics["interfaces"].Any(nic => (string)nic["name"] == "lo"));

                var loopback = network["interfaces"].Single(nic => (string)nic["name"] == "lo");
                Assert.True((long)loopback["sentBytesPerSec"] > 0);
                Assert.True((long)loopback["packetsPerSec"] > 0);
                // Total bytes may differ from sent plus received by one unit, since each rate is
                // converted separately.
                Assert.InRange((long)loopback["totalBytesPerSec"] - (long)loopback["sentBytesPerSec"] - (long)loopback["receivedBytesPerSec"], -1, 1);
            }
        }

        [Fact]
        public void ProcessListsTheTenLargestByMemory()
        {
            using (var agent = AgentCollecting("process"))
            {
                var process = agent.WaitForMetrics("process", metrics => true);

                var sizes = process["topByMemory"].Select(p => (double)p["memoryMB"]).ToList();
                // More than ten processes must exist, so the top list is full at exactly ten,
                // ordered from the largest memory use down.
                Assert.True((int)process["totalProcesses"] > 10);
                Assert.Equal(10, sizes.Count);
                Assert.Equal(sizes.OrderByDescending(size => size), sizes);
            }
        }

        [Fact]
        public void ServiceListsPostgresqlInItsCurrentState()
        {
            using (var agent = AgentCollecting("service"))
            {
                var service = agent.WaitForMetrics("service", metrics => true);

                // The expected state comes from service postgresql status: exit code 0 means
                // Running, anything else Stopped. The test needs postgresql installed as an init
                // script that starts automatically.
                var status = Process.Start("service", "postgresql status");
                status.WaitForExit();
                var postgresql = service["services"].Single(s => (string)s["name"] == "postgresql");
                Assert.Equal(status.ExitCode == 0 ? "Running" : "Stopped", (string)postgresql["status"]);
                Assert.Equal("Auto", (string)postgresql["startMode"]);
            }
        }
    }
}
