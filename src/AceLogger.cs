/*
 * Adapts the IAceLogger interface to one static log4net logger, passing each message and its
 * arguments to the matching format call. Critical is written at Fatal level.
 */
using Ixdalin.Ace.Common;
using log4net;

namespace Ixdalin.Ace.EventPublisher
{
    public class AceLogger : IAceLogger
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AceLogger));

        public void LogCritical(string message, params object[] args)
        {
            _logger.FatalFormat(message, args);
        }

        public void LogDebug(string message, params object[] args)
        {
            _logger.DebugFormat(message, args);
        }

        public void LogError(string message, params object[] args)
        {
            _logger.ErrorFormat(message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            _logger.InfoFormat(message, args);
        }

        public void LogTrace(string message, params object[] args)
        {
            // log4net's ILog has no trace level, so trace messages are written at Debug and are
            // shown or filtered together with debug output.
            _logger.DebugFormat(message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            _logger.WarnFormat(message, args);
        }
    }
}
