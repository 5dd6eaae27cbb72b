namespace Ixdalin.Ace.EventPublisher.State
{
    /// <summary>
    /// Log number state interface.
    /// </summary>
    public interface ILogNumberState
    {
        /// <summary>
        /// Last successfully processed event log number.
        /// </summary>
        long LogNumber { get; set; }
    }
}
