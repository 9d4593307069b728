/*
 * Contract for reading one load tracker's data from its base URL.
 */
using LoadTracker.Models;

namespace LoadBalancer.HttpClients
{
    public interface ILoadTrackerHttpClient
    {
        Task<TrackData> GetMonitoringDataAsync(string url, CancellationToken token);
    }
}
