/*
 * Subscribes an event receiver to the event manager, starting at the log number after the last one
 * saved, and hands each received message to the event processor. Start blocks on the async setup
 * and reports the outcome as a bool instead of throwing. Stop cancels the receiver, terminates the
 * subscription and then drains the processor, also returning a bool. The receiver field set by the
 * first Start is never cleared, so a second Start on the same instance fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher.Services;
using Ixdalin.Ace.EventPublisher.State;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Loggifier.Client.Exceptions;
using Ixdalin.Ace.Services.Framework.Events;
using Ixdalin.Ace.Services.Framework.Events.Filters;
using log4net;

namespace Ixdalin.Ace.EventPublisher
{
    public class EventPublisherService : IEventPublisherService
    {
        public const string ServiceName = "AceEventPublisher";

        private static readonly ILog _logger = LogManager.GetLogger(typeof(EventPublisherService));

        private readonly ILogNumberState _logNumberState;
        private readonly IEventProcessor _eventProcessor;
        private readonly IEventManager _eventManager;
        private IEventReceiver _receiver;
        private CancellationTokenSource _receiverCts;

        private IEventSubscription _eventSubscription;

        /// <summary>
        /// Only these error codes match the retry predicate. A LoggifierException with any other
        /// code is not retried by ReconnectPolicy.
        /// </summary>
        private static readonly LoggifierErrorCode[] _transientErrorCodes = new[]
        {
            LoggifierErrorCode.ClientRpcConnect,

            LoggifierErrorCode.ClientIncomingCallFailed
        };

        /// <summary>
        /// It retries without limit, with ten seconds between attempts, as long as the failure
        /// matches one of the codes above.
        /// </summary>
        private static readonly RetryPolicy ReconnectPolicy =
            Policy.RetryForeverPolicy(
                Policy.CanRetry<LoggifierException>(
                    e => _transientErrorCodes.Contains(e.ErrorCode)),
                TimeSpan.FromSeconds(10));

        /// <summary>
        /// Retry is off for the initial start, but auto-reconnect is on with a ten-second pause.
        /// StartSubscriptionAsync echoes these same values to the debug log.
        /// </summary>
        private static readonly EventReceiverOptions EventReceiverOptions =
            new EventReceiverOptions(useRetryOnStart: false,
                autoReconnect: true,
                reconnectPause: TimeSpan.FromSeconds(10),
                idleTimeout: TimeSpan.FromMinutes(20));

        public EventPublisherService(IEventManager eventManager, IEventProcessor eventProcessor,
            ILogNumberState logNumberState)
        {
            Guard.NotNull(eventManager, nameof(eventManager));
            Guard.NotNull(eventProcessor, nameof(eventProcessor));
            Guard.NotNull(logNumberState, nameof(logNumberState));

            _eventManager = eventManager;
            _eventProcessor = eventProcessor;
            _logNumberState = logNumberState;
        }

        public bool Start()
        {
            _logger.Info("Starting ACE event publisher...");

            try
            {
                // Wait wraps a failure in an AggregateException, and only that outer message is
                // logged here. Stop unwraps the inner message instead.
                StartSubscriptionAsync().Wait();
                _logger.Info("ACE event publisher started successfully");
                return true;
            }
            catch (Exception e)
            {
                _logger.InfoFormat("ACE event publisher failed to start: {0}", e.Message);
                return false;
            }
        }

        public bool Stop()
        {
            _logger.Info("Stopping ACE event publisher...");

            try
            {
                try
                {
                    StopSubscriptionAsync().Wait();
                }
                finally
                {
                    // The processor is completed and drained in finally, so queued events still
                    // finish and update the log number even if terminating the subscription
                    // throws.
                    StopEventProcessorAsync().Wait();
                }
                _logger.Info("ACE event publisher stopped successfully");
                return true;
            }
            catch (Exception e)
            {
                // Task.Wait wraps failures in AggregateException. The inner message is the useful
                // one, with the exception's own message as the fallback.
                var message = (e as AggregateException)?.InnerException?.Message ?? e.Message;
                _logger.ErrorFormat("Failed stop event subscription: {0}", message);
                return false;
            }
        }

        private async Task StartSubscriptionAsync()
        {
            _logger.Debug("Starting ACE event receiver...");

            if (_receiver != null)
            {
                throw new InvalidOperationException("ACE event publisher has already started");
            }

            // This resumes after the last published number. A saved value of 41 makes the filter
            // start at 42, and a fresh or reset state of 0 starts at 1.
            var startLogNumber = _logNumberState.LogNumber + 1;

            _receiverCts = new CancellationTokenSource();
            _receiver = new EventReceiver(
                ServiceName,
                EventReceiverOptions,
                ReconnectPolicy,
                onMessageReceived: message =>
                {
                    _logger.Debug(message.Telegram);
                    // The message is only queued here. Conversion, publishing and the log-number
                    // update happen in the processor's pipeline, not in the receiver's callback.
                    _eventProcessor.Post(message);
                },
                onAliveFromServer: () => { _logger.Debug("Alive from ACE"); },
                onStopFromServer: () => { _logger.Debug("Stop from ACE"); },
                onTerminateFromServer: () => { _logger.Debug("Terminate from ACE"); },
                cancellationToken: _receiverCts.Token);

            var eventFilter = new EventFilter(
                "AceEventPublisher Event Filter",
                startLogNumber);

            // Builds a multi-line debug summary of the filter and receiver options. Unset optional
            // timings print as <not set>, and seconds use invariant formatting.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Configured ACE event subscription");
            sb.AppendFormat("StartLogNumber: {0}", eventFilter.StartLogNo).AppendLine();
            sb.AppendFormat("UseRetryOnStart: {0}", EventReceiverOptions.UseRetryOnStart).AppendLine();
            sb.AppendFormat("AutoReconnect: {0}", EventReceiverOptions.AutoReconnect).AppendLine();
            sb.AppendFormat("ReconnectPause: {0}s",
                EventReceiverOptions.ReconnectPause?.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                ?? "<not set>").AppendLine();
            sb.AppendFormat("IdleTimeout: {0}s",
                EventReceiverOptions.IdleTimeout?.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                ?? "<not set>");
            _logger.Debug(sb.ToString());

            // The subscription wraps the receiver and is started with the filter, so delivery
            // begins at startLogNumber.
            _eventSubscription = _eventManager.CreateSubscription(_receiver);
            await _eventSubscription.StartAsync(eventFilter);

            _logger.Debug("ACE event receiver started asynchronously");
        }

        private async Task StopSubscriptionAsync()
        {
            _logger.Debug("Stopping ACE event receiver...");

            try
            {
                // The token is cancelled first and the subscription terminated second. An
                // OperationCanceledException from either counts as a normal stop.
                _receiverCts?.Cancel();

                if (_eventSubscription != null)
                {
                    await _eventSubscription.TerminateAsync();
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("Receiver canceled successfully");
            }
            finally
            {
                // Both are disposed even when termination fails with another exception, which
                // still propagates to Stop.
                _receiverCts?.Dispose();
                _eventSubscription?.Dispose();
            }

            _logger.Debug("ACE event receiver stopped");
        }

        private async Task StopEventProcessorAsync()
        {
            _logger.Debug("Stopping ACE event processor...");
            // Complete refuses further posts. Awaiting Completion waits until every queued event
            // has passed through the final log-number step.
            _eventProcessor.Complete();
            await _eventProcessor.Completion;
            _logger.Debug("ACE event processor stopped");
        }
    }
}
