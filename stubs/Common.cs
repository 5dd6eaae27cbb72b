// Stand-in for the ACE platform's common library (Ixdalin.Ace.Common), which no registry serves:
// the logger and settings interfaces, argument guards and the retry policy that the program calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Common
{
    /// <summary>
    /// Logger with format-string messages.
    /// </summary>
    public interface IAceLogger
    {
        /// <summary>Logs a critical message.</summary>
        void LogCritical(string message, params object[] args);

        /// <summary>Logs a debug message.</summary>
        void LogDebug(string message, params object[] args);

        /// <summary>Logs an error message.</summary>
        void LogError(string message, params object[] args);

        /// <summary>Logs an information message.</summary>
        void LogInformation(string message, params object[] args);

        /// <summary>Logs a trace message.</summary>
        void LogTrace(string message, params object[] args);

        /// <summary>Logs a warning message.</summary>
        void LogWarning(string message, params object[] args);
    }

    /// <summary>
    /// Provides settings of type T.
    /// </summary>
    public interface ISettingsProvider<T>
    {
        /// <summary>Gets the settings.</summary>
        T GetSettings();

        /// <summary>Gets the settings for the given parameters.</summary>
        T GetSettings(IDictionary<string, string> parameters);
    }

    /// <summary>
    /// Argument guards.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws ArgumentNullException for a null value.
        /// </summary>
        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>
    /// Builds retry policies.
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// Accepts exceptions of type TException for which canRetry holds.
        /// </summary>
        public static Func<Exception, bool> CanRetry<TException>(Func<TException, bool> canRetry)
            where TException : Exception
        {
            return e => e is TException exception && canRetry(exception);
        }

        /// <summary>
        /// A policy that retries accepted exceptions forever, with the pause between tries.
        /// </summary>
        public static RetryPolicy RetryForeverPolicy(Func<Exception, bool> canRetry, TimeSpan pause)
        {
            return new RetryPolicy(canRetry, pause);
        }
    }

    /// <summary>
    /// Runs an action again after a pause for as long as it throws an exception that the policy
    /// accepts; any other exception is rethrown, and cancellation ends the retries.
    /// </summary>
    public class RetryPolicy
    {
        private readonly Func<Exception, bool> _canRetry;
        private readonly TimeSpan _pause;

        /// <summary>
        /// RetryPolicy constructor.
        /// </summary>
        public RetryPolicy(Func<Exception, bool> canRetry, TimeSpan pause)
        {
            Guard.NotNull(canRetry, nameof(canRetry));
            _canRetry = canRetry;
            _pause = pause;
        }

        /// <summary>
        /// Runs the action until it succeeds, throws an exception not accepted, or is cancelled.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await action();
                }
                catch (Exception e) when (_canRetry(e))
                {
                    await Task.Delay(_pause, cancellationToken);
                }
            }
        }
    }
}
