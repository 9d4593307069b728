/*
 * Serves a line-based TCP protocol that tells clients which balanced application server is least
 * loaded, and keeps that answer current. Start acquires the license, opens the TCP port from the
 * remote balancer options and starts one tracker polling thread per configured server. A one-shot
 * timer then runs Monitoring, which scores each server's latest tracker data, stores the best
 * connection string and a JSON snapshot, and re-arms itself. TCP handlers read those two values
 * under their own locks. Monitoring, Stop and ReloadConfig share _timerLock, so scoring, shutdown
 * and provider replacement never overlap.
 */
using Welletec.Plm.Common.Extensions;
using Welletec.Plm.Common.Protect;
using LoadBalancer.HttpClients;
using LoadBalancer.Models;
using LoadBalancer.Options;
using LoadBalancer.Tcp;
using LoadTracker.Models;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LoadBalancer.Services.Balancing
{
    public class BalancingService : IDisposable
    {
        /// <summary>
        /// Serializes Monitoring, Stop and ReloadConfig, which all arm, disarm or replace what the
        /// timer callback reads.
        /// </summary>
        private readonly object _timerLock = new();
        /// <summary>
        /// Guards _optimalConnection between its writer, Monitoring, and its reader, the GETOPTIMAL
        /// handler.
        /// </summary>
        private readonly object _optimalConnectionLock = new();
        /// <summary>
        /// Guards _monitoringSnapshot between Monitoring and the GETDATA handler.
        /// </summary>
        private readonly object _monitoringSnapshotLock = new();

        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<BalancingService> _logger;
        private readonly ICodServiceHttpClient _codServiceHttpClient;
        private readonly ServerLicense _serverLicense;
        private readonly TcpServer _tcpServer;
        private readonly TrackerDataProviderThreadFactory _trackerDataProviderFactory;

        private readonly BalancerOptions _balancerOptions;
        /// <summary>
        /// Remote options for the port, servers and score coefficients; volatile because
        /// ReloadConfig replaces the whole object while other threads read it.
        /// </summary>
        private volatile CodBalancerOptions _codBalancerOptions;

        /// <summary>
        /// ReloadConfig swaps in a new list rather than mutating this one; TCP handlers read it
        /// without taking _timerLock.
        /// </summary>
        private volatile List<TrackerDataProviderThread> _trackerDataProviders = [];
        private readonly Timer _timer;

        /// <summary>
        /// Set by Stop under the timer lock, so a timer callback that waited on that lock neither
        /// scores nor re-arms the stopped or disposed timer; Start clears it.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// Connection string of the least-loaded server, or empty when no server scored below 999;
        /// GETOPTIMAL answers BLACKOUT when it is empty.
        /// </summary>
        private volatile string _optimalConnection = string.Empty;
        /// <summary>
        /// JSON of the last scored monitor data list, or empty when there are no providers; GETDATA
        /// serves it.
        /// </summary>
        private volatile string _monitoringSnapshot = string.Empty;

        public BalancingService(IServiceProvider serviceProvider, ILogger<BalancingService> logger, ICodServiceHttpClient codServiceHttpClient, ServerLicense serverLicense, 
            TcpServer tcpServer, BalancerOptions balancerOptions, TrackerDataProviderThreadFactory trackerDataProviderFactory)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _codServiceHttpClient = codServiceHttpClient;
            _serverLicense = serverLicense;
            _tcpServer = tcpServer;
            _trackerDataProviderFactory = trackerDataProviderFactory;

            _balancerOptions = balancerOptions;

            // Blocks on the HTTP call, so construction throws, wrapped in an AggregateException,
            // if the options cannot be fetched.
            _codBalancerOptions = _codServiceHttpClient.GetBalancerOptionsAsync().Result;

            // Created disarmed and armed by Start. Each arming fires once because the period is
            // Infinite, so Monitoring must re-arm the timer itself.
            _timer = new Timer(Monitoring, null, Timeout.Infinite, Timeout.Infinite);

            // GetEncoding throws for a name the runtime doesn't know; on .NET Core, code-page
            // names such as windows-1251 need a registered encoding provider.
            _tcpServer.Encoding = Encoding.GetEncoding(_balancerOptions.TcpServerEncoding);
            _tcpServer.OnAccept += TcpServer_OnAccept;
            _tcpServer.OnChange += TcpServer_OnChange;
            _tcpServer.OnClose += TcpServer_OnClose;
            _tcpServer.OnData += TcpServer_OnData;
            _tcpServer.OnError += TcpServer_OnError;
        }

        public void Start()
        {
            _logger.LogInformation("Запуск службы балансировки...");

            try
            {
                // The license is taken first. Any failure from here on, including a port that does
                // not open, lands in the catch and stops the whole application.
                _serverLicense.Acquire();

                _tcpServer.Port = _codBalancerOptions.Port;
                _tcpServer.Open();

                if (!_tcpServer.IsOpen)
                {
                    throw new Exception("TcpServer error: Port is not open");
                }

                foreach (var connection in _codBalancerOptions.BalancedServers)
                {
                    // Entries with an empty Host are skipped, so there can be fewer providers than
                    // BalancedServers; every provider polls the same MonitorPort.
                    if (!string.IsNullOrEmpty(connection.Host))
                    {
                        _trackerDataProviders.Add(_trackerDataProviderFactory.Create(connection, _codBalancerOptions.MonitorPort.ToString(), _balancerOptions.TrackerDataInterval));
                    }
                }

                _logger.LogInformation("Запуск потоков...");
                foreach (var provider in _trackerDataProviders)
                {
                    provider.Start();
                }

                // Cleared before arming, so the first Monitoring call is not discarded.
                _stopped = false;
                // The first scoring pass runs MonitoringInterval ms after startup, 1000 ms by
                // default; until then GETOPTIMAL answers BLACKOUT because _optimalConnection is
                // still empty.
                _timer.Change(_balancerOptions.MonitoringInterval, Timeout.Infinite);

                _logger.LogInformation("Служба балансировки запущена");
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, ex.Message);
                // Start does not rethrow; a failed start shuts the host down instead.
                _serviceProvider.GetService<IHostApplicationLifetime>()!.StopApplication();
            }
        }

        public void Stop()
        {
            _logger.LogInformation("Остановка службы балансировки...");

            // Holding _timerLock lets a running Monitoring or ReloadConfig pass finish first. A
            // callback that was waiting on the lock then sees _stopped and leaves the timer
            // disarmed.
            lock (_timerLock)
            {
                _serverLicense.Release();

                _stopped = true;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _logger.LogInformation("Останавливаем потоки...");

                foreach (var provider in _trackerDataProviders)
                {
                    // Stop only signals cancellation; each provider thread exits on its own after
                    // its current poll or wait.
                    provider.Stop();
                }
            }

            // Closed after the lock is released; until then TCP handlers can still answer from the
            // last stored values.
            _tcpServer.Close();
            _logger.LogInformation("Служба балансировки остановлена");
        }

        public void Dispose()
        {
            // Stop runs first, so the timer is disarmed and the providers are cancelled before the
            // license and timer are disposed.
            Stop();
            _serverLicense.Dispose();
            _timer.Dispose();
        }

        private void Monitoring(object? obj)
        {
            _logger.LogInformation("Start monitoring...");

            lock (_timerLock)
            {
                if (_stopped)
                {
                    return;
                }

                // Disarmed for the duration of the pass and re-armed in the finally, so the next
                // pass starts MonitoringInterval ms after this one ends rather than on a fixed
                // period.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

                try
                {
                    // Takes each provider's latest TrackData once, so every score in this pass
                    // uses one reading per server; a provider that has not finished its first poll
                    // yields null.
                    var monitorDatas = _trackerDataProviders.Select(x => new CurrentMonitorData(x.Connection, x.GetTrackData())).ToList();

                    // The totals include servers that are skipped below as off, disabled or not
                    // answering, so each share is relative to all providers.
                    var totalReferenceCount = monitorDatas.Sum(x => x.ReferenceCount);
                    var totalResponseTime = monitorDatas.Sum(x => x.ResponseTime);
                    var totalWelletecAppMemorySize = monitorDatas.Sum(x => x.WelletecAppMemorySize);

                    foreach (var monitorData in monitorDatas)
                    {
                        // Only servers that are on, enabled and answering get a real score; any
                        // other gets 999, which the selection below treats as unusable.
                        if (monitorData.IsOn && monitorData.Enabled && monitorData.IsAppAnswer)
                        {
                            // Used-memory fraction; a TotalMemory of 0 gives 0, as the shares
                            // below do for a zero total.
                            var KMemory = monitorData.TotalMemory > 0 ? (float)(monitorData.TotalMemory - monitorData.AvailableMemory) / monitorData.TotalMemory : 0;
                            var KReferenceCount = totalReferenceCount > 0 ? (float)monitorData.ReferenceCount / totalReferenceCount : 0;
                            var KResponseTime = totalResponseTime > 0 ? (float)monitorData.ResponseTime / totalResponseTime : 0;
                            var KWelletecAppMemory = totalWelletecAppMemorySize > 0 ? (float)monitorData.WelletecAppMemorySize / totalWelletecAppMemorySize : 0;

                            // Each coefficient is a percentage, hence the /100f. Example: CPU at
                            // 50% with KCpu 40 gives 0.5*0.4 = 0.2. Memory with 6000 of 8000 used
                            // and KAvailableMemory 30 gives 0.75*0.3 = 0.225. With 10 of 40
                            // references and KConnectionCount 20 the term is 0.25*0.2 = 0.05. If
                            // the other terms are 0 the load is 0.475, and a Weight of 2 makes it
                            // 0.2375.
                            var loadValue = monitorData.CPUUsedPercent / 100f * _codBalancerOptions.KCpu / 100f +
                                KMemory * _codBalancerOptions.KAvailableMemory / 100f +
                                KReferenceCount * _codBalancerOptions.KConnectionCount / 100f +
                                KResponseTime * _codBalancerOptions.KResponseTime / 100f +
                                KWelletecAppMemory * _codBalancerOptions.KAppServerMemory / 100f;

                            // Higher Weight lowers the score, so that server is preferred; a
                            // Weight of 0 marks the server unusable with 999.
                            monitorData.LoadValue = monitorData.Connection.Weight != 0 ? loadValue / monitorData.Connection.Weight : 999;
                        }
                        else
                        {
                            monitorData.LoadValue = 999;
                        }
                    }

                    // OrderBy is stable, so equal scores keep provider order and the earliest
                    // configured server wins; FirstOrDefault is null only when there are no
                    // providers.
                    var currentOptimalConnection = monitorDatas.OrderBy(x => x.LoadValue).FirstOrDefault();

                    if (currentOptimalConnection == null)
                    {
                        _logger.LogWarning("Список балансируемых серверов пустой");
                    }

                    lock (_optimalConnectionLock)
                    {
                        // A best score of 999 means no server qualified, so the answer is cleared
                        // rather than pointing at an unusable server.
                        if (currentOptimalConnection != null && currentOptimalConnection.LoadValue < 999)
                        {
                            _optimalConnection = currentOptimalConnection.Connection.Value;
                            _logger.LogInformation("Найден наименее нагруженный сервер {0}", _optimalConnection);
                        }
                        else
                        {
                            _optimalConnection = "";
                            _logger.LogWarning("Наименее нагруженный сервер не найден");
                        }
                    }

                    lock (_monitoringSnapshotLock)
                    {
                        // The serialized list carries every server's data and score, not just the
                        // winner.
                        _monitoringSnapshot = monitorDatas.Count > 0 ? JsonSerializer.Serialize(monitorDatas) : string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    // A pass that throws before the assignments above leaves the previous optimal
                    // connection and snapshot in place.
                    _logger.LogError(ex, ex.Message);
                }
                finally
                {
                    // Re-armed even after an exception, so monitoring keeps running; Stop cannot
                    // interleave here because it waits on the same lock.
                    _timer.Change(_balancerOptions.MonitoringInterval, Timeout.Infinite);
                }
            }
        }

        void TcpServer_OnAccept(TcpServerConnection connection)
        {
            _logger.LogTrace("Tcp connection accept");
            // The greeting is sent on every new connection before any command is read.
            var response = "200 WELCOME\r\n";  //каждый ответ должен заканчиваться переводом строки в формате CrLf
            _tcpServer.Send(connection, response);
        }

        void TcpServer_OnChange(TcpServer server)
        {
            _logger.LogTrace("TcpServer OnChange");
        }

        void TcpServer_OnClose(TcpServerConnection connection)
        {
            _logger.LogTrace("Tcp connection close");
        }

        void TcpServer_OnData(TcpServerConnection connection)
        {
            string GetTcpCommand(string data) => data.ExtractWord(' ');

            // Reads only what is already buffered, and null means nothing arrived, so the event is
            // ignored. Each event handles one read on its own, with nothing carried over between
            // events.
            var bytes = ReadStream(connection.Socket);

            if (bytes != null)
            {
                // Decoded with the same configured encoding the constructor gave the TCP server.
                var data = Encoding.GetEncoding(_balancerOptions.TcpServerEncoding).GetString(bytes);
                // Trailing CR and LF are stripped before the text reaches ExtractWord(' '), so the
                // line ending is not part of what the switch compares.
                var cmd = GetTcpCommand(data.TrimEnd(new[] { '\r', '\n' }));
                _logger.LogTrace("RECEIVED: {0}", cmd);

                // A string switch compares ordinally: commands are case-sensitive, and anything
                // that doesn't match gets 400.
                switch (cmd)
                {
                    case "PING":
                        {
                            connection.SendData("PONG\r\n");
                            break;
                        }
                    case "GETOPTIMAL":
                        {
                            _logger.LogInformation("Предоставляем информацию о наименее нагруженном сервере...");
                            var outMess = "210 BLACKOUT";      //каждый ответ должен заканчиваться переводом строки в формате CrLf

                            // A server name is sent only when the license is held, at least one
                            // provider exists and the last Monitoring pass left a non-empty
                            // result; otherwise the reply stays 210 BLACKOUT.
                            if (_serverLicense.IsLicenseAcquired && _trackerDataProviders.Count > 0)
                            {
                                lock (_optimalConnectionLock)
                                {
                                    if (!string.IsNullOrEmpty(_optimalConnection))
                                    {
                                        outMess = $"210 {_optimalConnection}";
                                    }
                                }
                            }

                            connection.SendData($"{outMess}\r\n");

                            // The warnings re-check each cause separately. An empty
                            // _optimalConnection with the license and providers present logs only
                            // the first warning.
                            if (outMess == "210 BLACKOUT")
                            {
                                _logger.LogWarning("Наименее нагруженный сервер не найден");

                                if (_trackerDataProviders.Count == 0)
                                {
                                    _logger.LogWarning("Список балансируемых серверов пустой");
                                }

                                if (!_serverLicense.IsLicenseAcquired)
                                {
                                    _logger.LogWarning("Лицензия не активирована. Статус: {0}", _serverLicense.Status);
                                }
                            }
                            else
                            {
                                // Read again under the lock for the log, so it may already show a
                                // newer value than the one sent.
                                lock (_optimalConnectionLock)
                                {
                                    _logger.LogInformation("Наименее нагруженный сервер {0}", _optimalConnection);
                                }
                            }
                            break;
                        }
                    case "STATUS":
                        {
                            _logger.LogInformation("Запрос статуса лицензии...");
                            // Reports only whether the license is held, regardless of monitoring
                            // state.
                            var outMess = _serverLicense.IsLicenseAcquired ? "230 Ok" : "230 BLACKOUT";      //каждый ответ должен заканчиваться переводом строки в формате CrLf
                            connection.SendData($"{outMess}\r\n");

                            if (_serverLicense.IsLicenseAcquired)
                            {
                                _logger.LogInformation("Лицензия активирована");
                            }
                            else
                            {
                                _logger.LogWarning("Лицензия не активирована. Статус: {0}", _serverLicense.Status);
                            }
                            break;
                        }
                    case "CLOSE":
                        {
                            _logger.LogInformation("Закрываем tcp-соединение");
                            connection.SendData("220 Ok\r\n");
                            break;
                        }
                    case "GETDATA":
                        {
                            _logger.LogInformation("Запрос данных по мониторингу всех серверов приложений...");
                            var outData = "220 BLACKOUT";      //каждый ответ должен заканчиваться переводом строки в формате CrLf
                            try
                            {
                                lock (_monitoringSnapshotLock)
                                {
                                    if (!string.IsNullOrEmpty(_monitoringSnapshot))
                                    {
                                        // The prefix is the length in four uppercase hex digits
                                        // and counts the JSON plus the trailing CRLF: 300
                                        // characters give 302, sent as "012E". Length counts
                                        // characters, which equals bytes only with a single-byte
                                        // encoding such as the default. Lengths over 65535 take
                                        // more than four digits.
                                        outData = (_monitoringSnapshot.Length + 2).ToString("X4") + _monitoringSnapshot; //длина строки + 2 байта на CRLF
                                        _logger.LogTrace("GETDATA: {0}", outData);
                                    }
                                }

                                if (outData == "220 BLACKOUT")
                                {
                                    _logger.LogWarning("Нет данных");
                                }

                                // A reply with data carries no status code, only the prefix and
                                // the JSON; without data the reply is 220 BLACKOUT.
                                connection.SendData(outData + "\r\n");
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from building or sending the reply are only logged,
                                // and the client may get nothing.
                                _logger.LogError(ex, ex.Message);
                            }
                            break;
                        }
                    case "RELOADCFG":
                        {
                            _logger.LogInformation("Обновление конфигурации мониторинга...");

                            // Acknowledged before the reload, so the client gets 220 Ok even when
                            // the reload then fails; failures appear only in the log.
                            connection.SendData("220 Ok\r\n");
                            try
                            {
                                ReloadConfig();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, ex.Message);
                            }
                            break;
                        }
                    default:
                        {
                            _logger.LogWarning("tcp-Команда не идентифицирована.");
                            connection.SendData("400 Unknown Command\r\n");
                            break;
                        }
                }
            }
        }

        void TcpServer_OnError(TcpServer server, string errorMsg)
        {
            _logger.LogError("TcpServer error: {0}", errorMsg);
        }

        private byte[]? ReadStream(TcpClient client)
        {
            var stream = client.GetStream();
            if (stream.DataAvailable)
            {
                // Sized to what the socket reports as available right now; one Read may return
                // fewer bytes.
                byte[] bytes = new byte[client.Available];

                int nBytesRead;

                try
                {
                    nBytesRead = stream.Read(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                    // An I/O failure counts as zero bytes, so the caller gets an empty array
                    // rather than null and still parses it as a command.
                    nBytesRead = 0;
                }

                // Shrinks the buffer to the bytes actually read, so decoding never sees the unused
                // zero tail.
                if (nBytesRead < bytes.Length)
                {
                    byte[] temp_bytes = bytes;
                    bytes = new byte[nBytesRead];
                    Array.ConstrainedCopy(temp_bytes, 0, bytes, 0, nBytesRead);
                }
                return bytes;
            }
            // Null when nothing is buffered, and OnData then sends no reply.
            return null;
        }

        private void ReloadConfig()
        {
            // Under _timerLock, so no Monitoring pass reads the provider list while it is being
            // replaced, and Stop cannot run partway through.
            lock (_timerLock)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

                try
                {
                    // Fetched before anything is stopped: if this throws, the old providers keep
                    // running and the finally re-arms the timer. The TCP port is not reopened, so
                    // a changed Port applies only at the next Start.
                    _codBalancerOptions = _codServiceHttpClient.GetBalancerOptionsAsync().Result;

                    _logger.LogInformation("Останавливаем потоки...");
                    // Old providers are cancelled, not awaited, so their threads may still finish
                    // one poll after the new ones start.
                    foreach (var provider in _trackerDataProviders)
                    {
                        provider.Stop();
                    }

                    var newThreads = new List<TrackerDataProviderThread>();

                    foreach (var connection in _codBalancerOptions.BalancedServers)
                    {
                        if (!string.IsNullOrEmpty(connection.Host))
                        {
                            // New instances are needed because a stopped provider's cancellation
                            // cannot be undone.
                            newThreads.Add(_trackerDataProviderFactory.Create(connection, _codBalancerOptions.MonitorPort.ToString(), _balancerOptions.TrackerDataInterval));
                        }
                    }

                    _logger.LogInformation("Запускаем потоки...");
                    foreach (var provider in newThreads)
                    {
                        provider.Start();
                    }

                    // Published as one reference swap, and only after every new provider has
                    // started.
                    _trackerDataProviders = newThreads;
                }
                finally
                {
                    // Re-armed even after a Stop; Monitoring's _stopped check then returns without
                    // re-arming.
                    _timer.Change(_balancerOptions.MonitoringInterval, Timeout.Infinite);
                }
            }
        }
    }
}
