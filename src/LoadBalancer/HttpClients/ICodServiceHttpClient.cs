/*
 * Contract for reading the balancer options from the COD service.
 */
using LoadBalancer.Models;

namespace LoadBalancer.HttpClients
{
    public interface ICodServiceHttpClient
    {
        Task<CodBalancerOptions> GetBalancerOptionsAsync();
    }
}
