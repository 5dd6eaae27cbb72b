using System.Threading.Tasks;

namespace Ixdalin.Ace.EventPublisher.Services
{
    /// <summary>
    /// Event Processor interface.
    /// </summary>
    public interface IEventProcessor
    {
        /// <summary>
        /// Posts the message to the processor queue.
        /// </summary>
        void Post(Ixdalin.Ace.Services.Framework.Events.AceEvent message);

        /// <summary>
        /// Task that returns when this processor stopped gracefully.
        /// </summary>
        Task Completion { get; }

        /// <summary>
        /// Completes processing.
        /// </summary>
        void Complete();
    }
}
