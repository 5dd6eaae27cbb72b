/*
 * Hosts the event publisher as a core process. On initialization it loads the last saved log
 * number and then starts the publisher service, so the subscription resumes after that number.
 * Each idle call saves the current number. Termination stops the service and saves the number
 * once. A lock and a flag make repeated or concurrent terminate requests run the shutdown a single
 * time.
 */
using Ixdalin.Ace.CoreProcess.Framework;
using Ixdalin.Ace.EventPublisher.State;
using log4net;

namespace Ixdalin.Ace.EventPublisher
{
    public class EventPublisherProcess : ICoreProcess
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(EventPublisherProcess));

        private readonly IEventPublisherService _eventPublisher;
        private readonly ILogNumberManager _logNumberManager;
        private bool _isTerminated;
        private readonly object _sync = new object();

        public EventPublisherProcess(IEventPublisherService eventPublisher, ILogNumberManager logNumberManager)
        {
            Common.Guard.NotNull(eventPublisher, nameof(eventPublisher));
            Common.Guard.NotNull(logNumberManager, nameof(logNumberManager));

            _eventPublisher = eventPublisher;
            _logNumberManager = logNumberManager;
        }

        #region ICoreProcess implementation

        public string ActivationKey => "AnomalyDetection";

        public string Name => "EventPublisher";

        public string Description => "Publishes Access Engine events to the anomaly detection service.";

        public string Revision => "0.0.0.0";

        public void OnInitialize()
        {
            _logger.Info("Initializing process...");
            // This must run before Start. Program registers one LogNumberManager as both
            // interfaces, so the service reads this loaded number to choose its first event.
            LoadLogNumber();
            _eventPublisher.Start();
            _logger.Info("Process initialized");
        }

        public void OnIdle()
        {
            // Save writes the file only when the number has changed since the last load or save,
            // so frequent idle calls are cheap.
            _logNumberManager.Save();
        }

        public void OnTerminate()
        {
            Terminate();
        }

        #endregion

        private void LoadLogNumber()
        {
            _logger.Debug("Loading last log number...");
            _logNumberManager.Load();
            _logger.DebugFormat("Last log number: {0}", _logNumberManager.LogNumber);
        }

        private void Terminate()
        {
            lock (_sync)
            {
                if (_isTerminated)
                {
                    return;
                }

                _logger.Info("Terminate process request from master received, processing...");
                // The flag is set before stopping. A later terminate call returns at once even if
                // this stop throws.
                _isTerminated = true;

                try
                {
                    _eventPublisher.Stop();
                }
                finally
                {
                    // This runs in finally so the last published log number is saved even when
                    // stopping the service fails.
                    _logNumberManager.Save();
                }

                _logger.Info("Process terminated");
            }
        }
    }
}
