using LoadTracker.Models;
using System.Net.Http.Json;

namespace LoadBalancer.HttpClients
{
    /// <summary>
    /// Reads a load tracker's data as JSON from GET {url}/track-data; a failure throws.
    /// </summary>
    public class LoadTrackerHttpClient : ILoadTrackerHttpClient
    {
        private readonly HttpClient _httpClient;

        public LoadTrackerHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<TrackData> GetMonitoringDataAsync(string url, CancellationToken token)
        {
            return (await _httpClient.GetFromJsonAsync<TrackData>($"{url}/track-data", token))!;
        }
    }
}
