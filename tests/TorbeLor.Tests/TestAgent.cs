using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The agents share logs/ beside the test assembly and the machine's CPU: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeLor.Tests
{
    // The agent as Program joins it, on a free port, and a client of its wire format.
    public sealed class TestAgent : IDisposable
    {
        private readonly IHost _host;

        public TestAgent(Action<AgentConfig> configure = null)
        {
            Config = new AgentConfig { Port = FreePort(), CollectionIntervalMs = 300 };
            configure?.Invoke(Config);
            _host = Program.CreateHost(new string[0], Config);
            _host.Start();
            WaitUntilListening(Config.Port);
        }

        public AgentConfig Config { get; }

        public static string LogDirectory => Path.Combine(Program.ExeDirectory, "logs");

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The agent starts listening after the host has started; an empty connection is closed unanswered.
        public static void WaitUntilListening(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public JObject Request(object request) => Request(Config.Port, request);

        public static JObject Request(int port, object request)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
            return SendPacket(port, body.Length, body);
        }

        // One packet with the given length prefix; the answer, or null where the agent closes without one.
        public static JObject SendPacket(int port, int length, byte[] body)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                try
                {
                    var stream = client.GetStream();
                    stream.Write(BitConverter.GetBytes(length));
                    stream.Write(body);
                    byte[] head = new byte[4];
                    if (stream.ReadAtLeast(head, 4, false) < 4) return null;
                    byte[] json = new byte[BitConverter.ToInt32(head)];
                    stream.ReadExactly(json);
                    return JObject.Parse(Encoding.UTF8.GetString(json));
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }

        // Asks for one category until the condition holds or ten seconds pass; the last answer.
        public JToken WaitForMetrics(string category, Func<JToken, bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (true)
            {
                var metrics = Request(new { Command = "get_metrics", Categories = new[] { category } })["Metrics"][category];
                if ((metrics != null && condition(metrics)) || DateTime.Now > deadline) return metrics;
                Thread.Sleep(200);
            }
        }

        public static string ReadLog(string logDirectory)
        {
            string path = Path.Combine(logDirectory, $"agent-{DateTime.Now:yyyy-MM-dd}.log");
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            _host.StopAsync().Wait();
            _host.Dispose();
        }
    }
}
