/*
 * Runs a TCP server that answers one length-prefixed JSON request per connection with host
 * metrics. ExecuteAsync starts the listener and the collector's background loop, then accepts
 * clients and hands each one to HandleClientAsync without awaiting it. Each handler checks the
 * optional address list, reads one request within a timeout, checks the auth token, builds a reply
 * in ProcessCommand from the collector's cached snapshot and writes it back in the same framing.
 * StopAsync stops the listener, waits briefly for counted handlers, logs uptime and totals, then
 * lets the base class cancel the stopping token.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorbeLor
{
    public class AgentService : BackgroundService
    {
        private readonly ILogger<AgentService> _logger;
        private readonly FileLogger _fileLog;
        private readonly MetricCollectorManager _collector;
        private readonly AgentConfig _config;
        private TcpListener _listener;
        /// <summary>
        /// Number of handlers running now. It changes only through Interlocked, and StopAsync polls
        /// it to delay shutdown.
        /// </summary>
        private int _activeClients = 0;
        /// <summary>
        /// Counts only requests that were answered after passing auth. Rejected connections, failed
        /// auth and dropped reads are not counted.
        /// </summary>
        private long _totalRequests = 0;
        private DateTime _startTime;

        public AgentService(
            ILogger<AgentService> logger,
            FileLogger fileLog,
            MetricCollectorManager collector,
            AgentConfig config)
        {
            _logger = logger;
            _fileLog = fileLog;
            _collector = collector;
            _config = config;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs the setup and accept loop on the thread pool, so the host's start call is not
            // held up by them.
            return Task.Run(async () =>
            {
                try
                {
                    _startTime = DateTime.Now;

                    _listener = new TcpListener(IPAddress.Any, _config.Port);
                    _listener.Start();

                    string startMsg = $"TorbeLor started on port {_config.Port} " +
                        $"(collectors: {string.Join(",", _config.EnabledCollectors)}, " +
                        $"interval: {_config.CollectionIntervalMs}ms)";
                    _logger.LogInformation(startMsg);
                    _fileLog.Info(startMsg);

                    // Not awaited: the collector yields at once and keeps refreshing its cache
                    // until stoppingToken is cancelled, so requests that arrive before the first
                    // cycle finishes get an empty snapshot.
                    _collector.StartBackgroundCollection(stoppingToken);

                    while (!stoppingToken.IsCancellationRequested)
                    {
                        try
                        {
                            // The accept call takes no token. The loop ends when StopAsync stops
                            // the listener and the pending accept throws one of the exceptions
                            // caught below.
                            var client = await _listener.AcceptTcpClientAsync();
                            // Fire-and-forget: the handler catches and logs its own exceptions, so
                            // the loop goes straight back to accepting.
                            _ = HandleClientAsync(client, stoppingToken);
                        }
                        catch (ObjectDisposedException) { break; }
                        catch (OperationCanceledException) { break; }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted) { break; }
                        catch (InvalidOperationException) { break; }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error accepting TCP client");
                            _fileLog.Error("TCP accept error", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fatal error in ExecuteAsync");
                    _fileLog.Error("Fatal error in ExecuteAsync", ex);
                }
            }, stoppingToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping the listener first refuses new connections and breaks the accept loop.
            _listener?.Stop();

            int waitCount = 0;
            // Polls at most 10 times at 500 ms, so shutdown waits up to about 5 seconds for open
            // clients before going on.
            while (_activeClients > 0 && waitCount < 10)
            {
                await Task.Delay(500, cancellationToken);
                waitCount++;
            }

            var uptime = DateTime.Now - _startTime;
            // Hours come from TotalHours, so they don't wrap at a day: an uptime of 26 hours 5
            // minutes prints as 26h 5m.
            string stopMsg = $"TorbeLor stopped (uptime: {(int)uptime.TotalHours}h {uptime.Minutes}m, " +
                $"total requests: {_totalRequests})";
            _logger.LogInformation(stopMsg);
            _fileLog.Info(stopMsg);

            // The base class cancels stoppingToken here. That ends the collector loop and cancels
            // handlers still in flight, which is why the wait above comes first.
            await base.StopAsync(cancellationToken);
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // Counted before anything else so that StopAsync sees the client. The finally block
            // below undoes this on every path, early returns included.
            Interlocked.Increment(ref _activeClients);
            string remoteEp = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

            using (client)
            {
                try
                {
                    // The list is enforced only when it is enabled and non-empty. Matching is an
                    // exact string compare on the remote IP's text form.
                    if (_config.EnableIpWhitelist && _config.AllowedClients.Count > 0)
                    {
                        string remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        if (!_config.AllowedClients.Contains(remoteIp))
                        {
                            _fileLog.Warn($"Rejected connection from {remoteIp} (not in whitelist)");
                            return;
                        }
                    }

                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;

                    var stream = client.GetStream();
                    // Linked so that the read is abandoned after ReceiveTimeout (5000 ms) for the
                    // whole request, or sooner when the service is stopping.
                    using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    readTimeout.CancelAfter(client.ReceiveTimeout);
                    var request = await ReadPacketAsync(stream, readTimeout.Token);
                    // Null means the peer closed early or sent an out-of-range length, so the
                    // connection is dropped without a reply.
                    if (request == null) return;

                    // Checked only when a token is configured. A mismatch gets an AUTH_FAILED
                    // reply, and the command is not run.
                    if (!string.IsNullOrEmpty(_config.AuthToken) && request.AuthToken != _config.AuthToken)
                    {
                        _fileLog.Warn($"Auth failed from {remoteEp}");
                        await SendResponseAsync(stream, new AgentResponse
                        {
                            Status = "error",
                            ErrorCode = "AUTH_FAILED",
                            ErrorMessage = "Invalid auth token"
                        }, ct);
                        return;
                    }

                    var response = ProcessCommand(request);
                    await SendResponseAsync(stream, response, ct);

                    Interlocked.Increment(ref _totalRequests);
                    _fileLog.Info($"[{remoteEp}] {request.Command} → ok");
                }
                catch (Exception ex)
                {
                    _fileLog.Error($"Client {remoteEp} error", ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _activeClients);
                }
            }
        }

        /// <summary>
        /// Builds the reply from cached data only, so no request waits on a collection cycle. The
        /// command is matched case-insensitively: a null or unknown command gives UNKNOWN_COMMAND,
        /// and ping returns just the base fields.
        /// </summary>
        private AgentResponse ProcessCommand(AgentRequest request)
        {
            var response = new AgentResponse
            {
                Status = "ok",
                RequestId = request.RequestId,
                Hostname = Environment.MachineName,
                AgentVersion = "1.0.0",
                CollectedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            switch (request.Command?.ToLower())
            {
                case "get_metrics":
                    // The collector filters by the requested categories. Null or empty Categories
                    // returns every cached category, the same as get_all.
                    response.Metrics = _collector.GetCachedMetrics(request.Categories);
                    break;
                case "get_all":
                    response.Metrics = _collector.GetCachedMetrics(null);
                    break;
                case "status":
                    var uptime = DateTime.Now - _startTime;
                    response.Metrics = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["agentUptime"] = $"{(int)uptime.TotalHours}h {uptime.Minutes}m {uptime.Seconds}s",
                        ["totalRequests"] = _totalRequests,
                        ["activeClients"] = _activeClients,
                        ["startTime"] = _startTime.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    break;
                case "ping":
                    break;
                default:
                    response.Status = "error";
                    response.ErrorCode = "UNKNOWN_COMMAND";
                    response.ErrorMessage = $"Unknown command: {request.Command}";
                    break;
            }

            return response;
        }

        /// <summary>
        /// Reads one frame: a 4-byte length in host byte order from BitConverter, then that many
        /// bytes of UTF-8 JSON. Both loops repeat because a read may return fewer bytes than asked
        /// for; a zero-byte read means the peer closed.
        /// </summary>
        private async Task<AgentRequest> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
        {
            byte[] lenBuf = new byte[4];
            int read = 0;
            while (read < 4)
            {
                int n = await stream.ReadAsync(lenBuf, read, 4 - read, ct);
                if (n == 0) return null;
                read += n;
            }

            int len = BitConverter.ToInt32(lenBuf, 0);
            // Lengths outside 1 to 1,048,576 bytes (1 MiB) are rejected before the body buffer is
            // allocated.
            if (len <= 0 || len > 1048576) return null;

            byte[] dataBuf = new byte[len];
            int totalRead = 0;
            while (totalRead < len)
            {
                int n = await stream.ReadAsync(dataBuf, totalRead, len - totalRead, ct);
                if (n == 0) return null;
                totalRead += n;
            }

            string json = Encoding.UTF8.GetString(dataBuf);
            return JsonConvert.DeserializeObject<AgentRequest>(json);
        }

        /// <summary>
        /// Writes the framing that ReadPacketAsync expects: a 500-byte JSON body goes out as the
        /// 4-byte value 500, followed by the 500 bytes. Null properties are omitted, so a ping
        /// reply carries no Metrics field.
        /// </summary>
        private async Task SendResponseAsync(NetworkStream stream, AgentResponse response, CancellationToken ct)
        {
            string json = JsonConvert.SerializeObject(response, Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            byte[] data = Encoding.UTF8.GetBytes(json);
            byte[] lenBytes = BitConverter.GetBytes(data.Length);

            await stream.WriteAsync(lenBytes, 0, 4, ct);
            await stream.WriteAsync(data, 0, data.Length, ct);
            await stream.FlushAsync(ct);
        }
    }
}
