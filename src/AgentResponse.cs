/*
 * Holds one reply to a client: its status, the echoed request id, this host and agent version, the
 * collection time, metrics keyed by category, and an error code and message on failure.
 */
using System.Collections.Generic;

namespace TorbeLor
{
    public class AgentResponse
    {
        public string Status { get; set; }
        public string RequestId { get; set; }
        public string Hostname { get; set; }
        public string AgentVersion { get; set; }
        public string CollectedAt { get; set; }
        public Dictionary<string, object> Metrics { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
