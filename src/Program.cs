/*
 * Starts the agent as a generic host that can run as a Windows service, reading config.json beside
 * the executable or falling back to a default AgentConfig. CreateHost is separate from Main so
 * tests can build the same host with their own config.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.IO;

namespace TorbeLor
{
    public class Program
    {
        public static string ExeDirectory => AppContext.BaseDirectory;

        public static void Main(string[] args)
        {
            var configPath = Path.Combine(ExeDirectory, "config.json");
            var config = File.Exists(configPath)
                ? JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(configPath))
                : new AgentConfig();

            CreateHost(args, config).Run();
        }

        public static IHost CreateHost(string[] args, AgentConfig config)
        {
            return Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices(services =>
                {
                    // The config instance itself is registered, so every consumer shares it and
                    // later changes to it are seen.
                    services.AddSingleton(config);
                    services.AddSingleton<FileLogger>();
                    services.AddSingleton<MetricCollectorManager>();
                    services.AddHostedService<AgentService>();
                })
                .Build();
        }
    }
}
