using LoadBalancer.HttpClients;
using LoadBalancer.Models;
using LoadTracker.Models;

namespace LoadBalancer.Services.Balancing
{
    public class TrackerDataProviderThread
    {
        private readonly ILogger<TrackerDataProviderThread> _logger;
        private readonly ILoadTrackerHttpClient _loadTrackerHttpClient;
        private readonly object _lock = new();
        /// <summary>
        /// Never reset: once cancelled, this instance's loop cannot run again, even if Start is
        /// called again.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        
        private readonly string _host;
        private readonly string _port;
        private readonly string _url;
        private readonly int _interval;

        /// <summary>
        /// Null until the first poll finishes; each poll replaces it whole.
        /// </summary>
        private volatile TrackData _trackData;

        public virtual SrvConnectionInfo Connection { get; }

        public TrackerDataProviderThread(SrvConnectionInfo connection, string port, int interval, ILogger<TrackerDataProviderThread> logger, ILoadTrackerHttpClient loadTrackerHttpClient)
        {
            Connection = connection;
            _logger = logger;
            _loadTrackerHttpClient = loadTrackerHttpClient;

            _host = Connection.Host;
            _port = port;
            // Built once, using the shared monitor port passed in rather than a port from the
            // connection.
            _url = $"http://{_host}:{_port}";
            _interval = interval;
        }

        public virtual TrackData GetTrackData()
        {
            lock (_lock)
            {
                return _trackData;
            }
        }

        public virtual void Start()
        {
            // Each call starts a new thread; it runs in the background, so it does not keep the
            // process alive at shutdown.
            var thread = new Thread(Execute)
            {
                Name = _host,
                IsBackground = true
            };

            thread.Start();
        }

        public virtual void Stop()
        {
            _cts.Cancel();
        }

        private void Execute()
        {
            _logger.LogTrace("Start thread {0}", _host);

            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        _logger.LogTrace("GetMonitor in thread {0}...", _host);

                        TrackData result;

                        try
                        {
                            // Blocks this dedicated thread on the async call; cancellation aborts
                            // the call, which then ends in the catch below.
                            result = _loadTrackerHttpClient.GetMonitoringDataAsync(_url, _cts.Token).Result;

                            if (!string.IsNullOrEmpty(result.ErrorMessage))
                            {
                                _logger.LogError("GetMonitor - Error response {0} in thread {1}", result.ErrorMessage, _host);
                            }
                            else
                            {
                                _logger.LogTrace("GetMonitor - OK in thread {0}", _host);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "GetMonitor - Error {0} in thread {1}", ex.Message, _host);
                            // A failure is stored as data with ErrorMessage set, replacing the
                            // previous good reading rather than keeping it.
                            result = new TrackData { ErrorMessage = ex.Message };
                        }

                        lock (_lock)
                        {
                            _trackData = result;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error {0} in thread {1}", ex.Message, _host);
                    }
                    
                    // Returns as soon as Stop cancels, so shutdown does not wait out the full
                    // interval, 1000 ms by default.
                    _cts.Token.WaitHandle.WaitOne(_interval);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error {0} in thread {1}", ex.Message, _host);
            }

            _logger.LogTrace("Thread {0} exit", _host);
        }
    }
}
