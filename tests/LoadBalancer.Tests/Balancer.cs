using LoadBalancer.HttpClients;
using LoadBalancer.Models;
using LoadBalancer.Options;
using LoadBalancer.Services.Balancing;
using LoadBalancer.Tcp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Welletec.Plm.Common.Protect;

namespace LoadBalancer.Tests
{
    /// <summary>
    /// Answers the COD service (host "cod") and the load trackers (host of each server) inside the
    /// test: a host gets the object set for it as JSON, one with none gets 503.
    /// </summary>
    internal sealed class Answers : HttpMessageHandler
    {
        public readonly ConcurrentDictionary<string, object> Json = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(Json.TryGetValue(request.RequestUri!.Host, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(body) }
                : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }

    /// <summary>
    /// The program's services as Program registers them, with the COD service and the trackers
    /// answered by Answers and short intervals.
    /// </summary>
    internal sealed class Balancer : IDisposable
    {
        private BalancingService? _service;

        static Balancer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public Balancer(params SrvConnectionInfo[] servers)
        {
            Answers.Json["cod"] = Cod(servers);
            Host = new HostBuilder().ConfigureServices(sc =>
            {
                sc.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>().ConfigurePrimaryHttpMessageHandler(() => Answers);
                sc.AddHttpClient<ILoadTrackerHttpClient, LoadTrackerHttpClient>().ConfigurePrimaryHttpMessageHandler(() => Answers);
                sc.AddSingleton<BalancingService>();
                sc.AddSingleton<TrackerDataProviderThreadFactory>();
                sc.AddSingleton(new ServerLicense(716));
                sc.AddTransient<TcpServer>();
                sc.AddSingleton(new EnvironmentVariablesOptions { CodServiceUrl = "http://cod" });
                sc.AddSingleton(new BalancerOptions { TrackerDataInterval = 50, MonitoringInterval = 50 });
            }).Build();
        }

        public Answers Answers { get; } = new();
        public IHost Host { get; }
        public int Port { get; } = FreePort();

        /// <summary>
        /// Equal K weights, so each of the five shares counts a fifth.
        /// </summary>
        public CodBalancerOptions Cod(params SrvConnectionInfo[] servers) => new()
        {
            Port = Port, MonitorPort = 5100, BalancedServers = [.. servers],
            KCpu = 20, KAvailableMemory = 20, KConnectionCount = 20, KResponseTime = 20, KAppServerMemory = 20
        };

        /// <summary>
        /// Builds a BalancingService, with any given services in place of the host's, and opens
        /// its TcpServer, since Start stops at the refused licence.
        /// </summary>
        public BalancingService Open(params object[] services)
        {
            var tcpServer = new TcpServer();
            _service = ActivatorUtilities.CreateInstance<BalancingService>(Host.Services, [tcpServer, .. services]);
            tcpServer.Port = Port;
            tcpServer.Open();
            return _service;
        }

        public void Dispose()
        {
            _service?.Dispose();
            Host.Dispose();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// BalancingService's logger: counts the monitoring passes begun and holds the first one,
    /// before it takes its lock, until Release is set.
    /// </summary>
    internal sealed class HeldMonitoring : ILogger<BalancingService>
    {
        public readonly ManualResetEventSlim Entered = new(), Release = new();
        public int Passes;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (formatter(state, exception) == "Start monitoring..." && Interlocked.Increment(ref Passes) == 1)
            {
                Entered.Set();
                Release.Wait();
            }
        }
    }

    internal sealed class Client : IDisposable
    {
        private readonly TcpClient _tcpClient;

        public Client(int port)
        {
            _tcpClient = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
            Welcome = ReadLine();
        }

        public string Welcome { get; }

        /// <summary>
        /// Sends the command and returns the answer line with its line end.
        /// </summary>
        public string Ask(string command)
        {
            var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            _tcpClient.GetStream().Write(bytes);
            return ReadLine();
        }

        /// <summary>
        /// GETDATA's rows, asked again until ready holds for them.
        /// </summary>
        public JsonElement[] Snapshot(Func<JsonElement[], bool> ready)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (true)
            {
                var answer = Ask("GETDATA").TrimEnd();
                var rows = answer == "220 BLACKOUT" ? [] : JsonDocument.Parse(answer[4..]).RootElement.EnumerateArray().ToArray();
                if (ready(rows) || DateTime.Now > deadline)
                {
                    return rows;
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose() => _tcpClient.Dispose();

        private string ReadLine()
        {
            var line = new List<byte>();
            var stream = _tcpClient.GetStream();
            while (line.Count == 0 || line[^1] != '\n')
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    break;
                }
                line.Add((byte)b);
            }
            return Encoding.ASCII.GetString(line.ToArray());
        }
    }
}
