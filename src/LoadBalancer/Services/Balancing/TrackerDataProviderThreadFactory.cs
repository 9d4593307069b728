/*
 * Builds provider threads, resolving a logger and an ILoadTrackerHttpClient from the service
 * provider on every Create call. Each provider therefore receives whatever instance the
 * container's registration lifetime yields.
 */
using LoadBalancer.HttpClients;
using LoadBalancer.Models;

namespace LoadBalancer.Services.Balancing
{
    public class TrackerDataProviderThreadFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public TrackerDataProviderThreadFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public virtual TrackerDataProviderThread Create(SrvConnectionInfo connection, string port, int interval)
        {
            // The ! asserts non-null without checking, whereas GetRequiredService below throws
            // when the service is not registered.
            var logger = _serviceProvider.GetService<ILogger<TrackerDataProviderThread>>()!;
            var loadTrackerHttpClient = _serviceProvider.GetRequiredService<ILoadTrackerHttpClient>();

            return new TrackerDataProviderThread(connection, port, interval, logger, loadTrackerHttpClient);
        }
    }
}
