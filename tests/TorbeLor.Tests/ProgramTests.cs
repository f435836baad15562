/*
 * Runs the built program as its own process, from a copy in a temporary folder, with its working
 * directory set elsewhere. It checks that the program reads config.json and writes logs/ beside
 * the executable and answers on the configured port. On SIGINT it must shut down, logging a stop
 * line with its uptime and request count and no errors after that line.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TorbeLor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void TheBuiltProgramStartsOnItsConfigPortFromAnyFolderAndStopsCleanly()
        {
            var programDir = Directory.CreateTempSubdirectory("torbelor-");
            try
            {
                // Copying every file of the test output folder gives a runnable copy of the
                // program, which the test starts as TorbeLor.
                foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                    File.Copy(file, Path.Combine(programDir.FullName, Path.GetFileName(file)));
                int port = TestAgent.FreePort();
                File.WriteAllText(Path.Combine(programDir.FullName, "config.json"), JsonConvert.SerializeObject(new { Port = port }));

                // With the temp root as working directory, the config and logs can only be found
                // through the executable's own folder.
                var agent = Process.Start(new ProcessStartInfo(Path.Combine(programDir.FullName, "TorbeLor"))
                {
                    WorkingDirectory = Path.GetTempPath(),
                    RedirectStandardOutput = true
                });
                try
                {
                    TestAgent.WaitUntilListening(port);
                    Assert.Equal("ok", (string)TestAgent.Request(port, new { Command = "ping" })["Status"]);
                }
                finally
                {
                    // Sending SIGINT in finally stops the process even when the ping fails, and
                    // the host then shuts down as it would on Ctrl+C.
                    Process.Start("kill", $"-INT {agent.Id}").WaitForExit();
                }
                Assert.True(agent.WaitForExit(20000));
                Assert.Contains($"TorbeLor started on port {port}", agent.StandardOutput.ReadToEnd());

                string log = TestAgent.ReadLog(Path.Combine(programDir.FullName, "logs"));
                Assert.Contains($"TorbeLor started on port {port}", log);
                // Only the ping counts as a request; the empty probe connection from
                // WaitUntilListening does not, so the total is 1.
                int stopped = log.IndexOf("TorbeLor stopped (uptime: 0h 0m, total requests: 1)");
                Assert.True(stopped > 0, log);
                Assert.DoesNotContain("[ERROR]", log.Substring(stopped));
            }
            finally
            {
                programDir.Delete(true);
            }
        }
    }
}
