namespace LoadBalancer.Models
{
    /// <summary>
    /// One balanced server as the COD service lists it.
    /// </summary>
    public record SrvConnectionInfo
    {
        /// <summary>
        /// Host where the server's load tracker answers.
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// Text that GETOPTIMAL hands a client for this server.
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// The server's score is divided by it.
        /// </summary>
        public int Weight { get; set; }

        public bool Enabled { get; set; }
    }
}
