using System.Linq;

namespace Ixdalin.Ace.EventPublisher.State
{
    /// <summary>
    /// Log number manager interface.
    /// </summary>
    public interface ILogNumberManager : ILogNumberState
    {
        /// <summary>
        /// Loads log number state from persistent storage. Creates file with initial state if not exists.
        /// </summary>
        void Load();

        /// <summary>
        /// Persists the log number state to persistent storage.
        /// </summary>
        void Save();
    }
}
