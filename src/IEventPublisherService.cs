namespace Ixdalin.Ace.EventPublisher
{
    /// <summary>
    /// Service interface to be exposed to clients
    /// </summary>
    public interface IEventPublisherService
    {
        /// <summary>
        /// Start the event publishing service.
        /// </summary>
        bool Start();

        /// <summary>
        /// Stop the event publishing service.
        /// </summary>
        bool Stop();
    }
}
