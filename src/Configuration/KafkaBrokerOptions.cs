namespace Ixdalin.Ace.EventPublisher.Configuration
{
    /// <summary>
    /// Kafka broker options.
    /// </summary>
    public class KafkaBrokerOptions
    {
        /// <summary>
        /// Comma separated list of host:port
        /// </summary>
        public string BootstrapServers { get; set; }
    }
}
