/*
 * Local balancer settings: both intervals are in milliseconds, and the encoding name is used to
 * encode and decode TCP traffic.
 */
namespace LoadBalancer.Options
{
    public record BalancerOptions
    {
        public int TrackerDataInterval { get; set; } = 1000;
        public int MonitoringInterval { get; set; } = 1000;
        public string TcpServerEncoding { get; set; } = "windows-1251";
    }
}
