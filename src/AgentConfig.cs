/*
 * Holds the agent's settings, with the defaults shown here used for any value the JSON config
 * leaves out.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TorbeLor
{
    public class AgentConfig
    {
        /// <summary>
        /// Replace makes a list given in the config take the place of the default list; without it,
        /// Json.NET would add the configured names to the six defaults.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> EnabledCollectors { get; set; } = new List<string>
        {
            "cpu", "memory", "disk", "network", "process", "service"
        };

        public int Port { get; set; } = 4999;
        public string AuthToken { get; set; } = "";
        public int CollectionIntervalMs { get; set; } = 5000;

        public bool EnableIpWhitelist { get; set; } = false;

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AllowedClients { get; set; } = new List<string>();
    }
}
