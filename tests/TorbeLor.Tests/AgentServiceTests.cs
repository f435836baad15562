/*
 * Drives the agent through TestAgent over TCP, one length-prefixed JSON request per connection,
 * and checks its replies. The checks cover identity fields, request counting, category selection,
 * unknown commands, token checks, the client IP whitelist and the dropping of malformed packets.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace TorbeLor.Tests
{
    public class AgentServiceTests
    {
        [Fact]
        public void PingAnswersOkWithTheAgentsIdentity()
        {
            using (var agent = new TestAgent())
            {
                var response = agent.Request(new { Command = "ping", RequestId = "r-1" });

                Assert.Equal("ok", (string)response["Status"]);
                Assert.Equal("r-1", (string)response["RequestId"]);
                Assert.Equal(Environment.MachineName, (string)response["Hostname"]);
                Assert.Equal("1.0.0", (string)response["AgentVersion"]);
                // CollectedAt only has to parse as a date, so its exact format is not pinned here.
                Assert.True(DateTime.TryParse((string)response["CollectedAt"], out _));
            }
        }

        [Fact]
        public void StatusCountsTheRequestsAnsweredBeforeIt()
        {
            using (var agent = new TestAgent())
            {
                // The two pings are counted but the status request itself is not yet, so
                // totalRequests is 2. activeClients is 1 because the status connection is the only
                // one open.
                agent.Request(new { Command = "ping" });
                agent.Request(new { Command = "ping" });
                var metrics = agent.Request(new { Command = "status" })["Metrics"];

                Assert.Equal(2, (long)metrics["totalRequests"]);
                Assert.Equal(1, (int)metrics["activeClients"]);
                // A fresh agent has run for under a minute, so only the seconds part of the hours,
                // minutes and seconds text can vary.
                Assert.Matches(@"^0h 0m \d+s$", (string)metrics["agentUptime"]);
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)metrics["startTime"]);
            }
        }

        [Fact]
        public void GetAllAnswersEveryEnabledCategoryAndGetMetricsOnlyTheOnesAskedFor()
        {
            using (var agent = new TestAgent(config => config.EnabledCollectors = new List<string> { "cpu", "memory" }))
            {
                // Waiting for a memory sample first ensures the collectors have run at least once,
                // so get_all has both categories to return.
                agent.WaitForMetrics("memory", memory => true);

                var all = (JObject)agent.Request(new { Command = "get_all" })["Metrics"];
                // Commands and categories match case-insensitively: GET_METRICS works and CPU
                // yields the cpu entry, while the unknown category nope is left out without an
                // error.
                var some = (JObject)agent.Request(new { Command = "GET_METRICS", Categories = new[] { "CPU", "nope" } })["Metrics"];

                Assert.Equal(new[] { "cpu", "memory" }, all.Properties().Select(p => p.Name).OrderBy(n => n));
                Assert.Equal(new[] { "cpu" }, some.Properties().Select(p => p.Name));
            }
        }

        [Fact]
        public void AnUnknownCommandIsAnError()
        {
            using (var agent = new TestAgent())
            {
                var response = agent.Request(new { Command = "reboot" });

                Assert.Equal("error", (string)response["Status"]);
                Assert.Equal("UNKNOWN_COMMAND", (string)response["ErrorCode"]);
            }
        }

        [Fact]
        public void WithAnAuthTokenOnlyTheRightTokenIsAnswered()
        {
            using (var agent = new TestAgent(config => config.AuthToken = "s3cret"))
            {
                // With a token configured, both a wrong token and a missing one are refused with
                // AUTH_FAILED.
                Assert.Equal("AUTH_FAILED", (string)agent.Request(new { Command = "ping", AuthToken = "guess" })["ErrorCode"]);
                Assert.Equal("AUTH_FAILED", (string)agent.Request(new { Command = "ping" })["ErrorCode"]);
                Assert.Equal("ok", (string)agent.Request(new { Command = "ping", AuthToken = "s3cret" })["Status"]);
            }
        }

        [Fact]
        public void TheWhitelistClosesUnlistedClientsAndAnswersListedOnes()
        {
            using (var agent = new TestAgent(config =>
            {
                config.EnableIpWhitelist = true;
                config.AllowedClients = new List<string> { "192.0.2.7" };
            }))
            {
                Assert.Null(agent.Request(new { Command = "ping" }));
                Assert.Contains("Rejected connection from 127.0.0.1", TestAgent.ReadLog(TestAgent.LogDirectory));

                // The agent holds this same AgentConfig instance, so adding the address takes
                // effect on the next connection without a restart.
                agent.Config.AllowedClients.Add("127.0.0.1");
                Assert.Equal("ok", (string)agent.Request(new { Command = "ping" })["Status"]);
            }
        }

        [Fact]
        public void APacketWithABadLengthOrNoDataIsDroppedWithoutAnAnswer()
        {
            using (var agent = new TestAgent())
            {
                // A connection that sends nothing is closed by the agent, so Read returns 0 bytes
                // before the 10-second receive timeout would raise an IOException.
                using (var idle = new TcpClient("127.0.0.1", agent.Config.Port) { ReceiveTimeout = 10000 })
                    Assert.Equal(0, idle.GetStream().Read(new byte[1]));
                // A zero length, a negative length and an oversized length (1048577 is one byte
                // over 1 MiB) each get no reply. The final ping shows the agent keeps serving
                // afterwards.
                Assert.Null(TestAgent.SendPacket(agent.Config.Port, 0, new byte[0]));
                Assert.Null(TestAgent.SendPacket(agent.Config.Port, -5, new byte[0]));
                Assert.Null(TestAgent.SendPacket(agent.Config.Port, 1048577, new byte[0]));
                Assert.Equal("ok", (string)agent.Request(new { Command = "ping" })["Status"]);
            }
        }
    }
}
