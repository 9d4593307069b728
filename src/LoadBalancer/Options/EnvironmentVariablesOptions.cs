namespace LoadBalancer.Options
{
    /// <summary>
    /// Bound from the root configuration, so each property is set by an environment variable of
    /// the same name.
    /// </summary>
    public record EnvironmentVariablesOptions
    {
        /// <summary>
        /// Base address of the COD service, e.g. http://host:port.
        /// </summary>
        public string CodServiceUrl { get; set; } = string.Empty;
    }
}
