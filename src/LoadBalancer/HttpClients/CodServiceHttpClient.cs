/*
 * Fetches the balancer options from the COD service on each call: the base URL from the options
 * record is joined with the fixed path, and the JSON body is deserialized into CodBalancerOptions.
 */
using LoadBalancer.Models;
using LoadBalancer.Options;
using System.Net.Http.Json;

namespace LoadBalancer.HttpClients
{
    /// <summary>
    /// Reads the balancer options as JSON from GET {CodServiceUrl}/balancer-options.
    /// </summary>
    public class CodServiceHttpClient : ICodServiceHttpClient
    {
        private readonly HttpClient _httpClient;
        private readonly EnvironmentVariablesOptions _environmentVariablesOptions;

        public CodServiceHttpClient(HttpClient httpClient, EnvironmentVariablesOptions environmentVariablesOptions)
        {
            _httpClient = httpClient;
            _environmentVariablesOptions = environmentVariablesOptions;
        }

        public async Task<CodBalancerOptions> GetBalancerOptionsAsync()
        {
            // A non-success status throws; a body of JSON null comes back as null despite the
            // non-nullable return type.
            return (await _httpClient.GetFromJsonAsync<CodBalancerOptions>($"{_environmentVariablesOptions.CodServiceUrl}/balancer-options"))!;
        }
    }
}
