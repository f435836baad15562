/*
 * Plain data for one client request: a command, its id, a token and metric categories.
 */
namespace TorbeLor
{
    public class AgentRequest
    {
        public string Command { get; set; }
        public string RequestId { get; set; }
        public string AuthToken { get; set; }
        public string[] Categories { get; set; }
    }
}
