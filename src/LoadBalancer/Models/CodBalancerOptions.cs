namespace LoadBalancer.Models
{
    /// <summary>
    /// Balancer options read from the COD service. The K weights are percentages.
    /// </summary>
    public record CodBalancerOptions
    {
        /// <summary>
        /// The balancer's TCP port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The port of every load tracker.
        /// </summary>
        public int MonitorPort { get; set; }

        public List<SrvConnectionInfo> BalancedServers { get; set; } = [];

        public int KCpu { get; set; }
        public int KAvailableMemory { get; set; }
        public int KConnectionCount { get; set; }
        public int KResponseTime { get; set; }
        public int KAppServerMemory { get; set; }
    }
}
