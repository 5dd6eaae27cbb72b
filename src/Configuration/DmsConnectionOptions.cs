namespace Ixdalin.Ace.EventPublisher.Configuration
{
    /// <summary>
    /// BIS server access options.
    /// </summary>
    public class DmsConnectionOptions
    {
        /// <summary>
        /// BIS server host:port.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// BIS server username.
        /// </summary>
        public string UserName { get; set; }
        
        /// <summary>
        /// BIS server password.
        /// </summary>
        public string Password { get; set; }
    }
}
