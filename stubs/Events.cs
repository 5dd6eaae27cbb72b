// Stand-in for the client side of the ACE master's event log service (Loggifier): a TCP
// connection to EventManagerOptions.MasterAddress (host:port) that reads one telegram a line.
// Telegram lines are key=value fields separated by '|': lgnr, msgid and time (ISO 8601) fill
// LogNumber, MessageId and CreationTime, the other fields are the items. The lines ALIVE, STOP and
// TERMINATE are the server's control messages; any other line is skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Loggifier.Client.Exceptions;
using Ixdalin.Ace.Services.Framework.Events;
using Ixdalin.Ace.Services.Framework.Events.Filters;

namespace Ixdalin.Ace.Services.Framework.Events
{
    /// <summary>
    /// One event of the event stream.
    /// </summary>
    public class AceEvent
    {
        /// <summary>The telegram as received.</summary>
        public string Telegram { get; set; }

        /// <summary>Log number of the event.</summary>
        public long LogNumber { get; set; }

        /// <summary>Creation time of the event.</summary>
        public DateTimeOffset CreationTime { get; set; }

        /// <summary>Message id, the event type.</summary>
        public string MessageId { get; set; }

        /// <summary>The telegram's items by key.</summary>
        public IDictionary<string, string> Items { get; set; } = new Dictionary<string, string>();

        /// <summary>The telegram's items in order.</summary>
        public IEnumerable<KeyValuePair<string, string>> OptionalItems { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Parses a telegram line; null where the line has no lgnr and time.
        /// </summary>
        public static AceEvent Parse(string telegram)
        {
            var message = new AceEvent() { Telegram = telegram };
            var items = new List<KeyValuePair<string, string>>();
            bool hasLogNumber = false, hasTime = false;
            foreach (var field in telegram.Split('|'))
            {
                var separator = field.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                var key = field.Substring(0, separator);
                var value = field.Substring(separator + 1);
                if (key == "lgnr")
                {
                    hasLogNumber = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var logNumber);
                    message.LogNumber = logNumber;
                }
                else if (key == "time")
                {
                    hasTime = DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time);
                    message.CreationTime = time;
                }
                else if (key == "msgid")
                {
                    message.MessageId = value;
                }
                else
                {
                    items.Add(new KeyValuePair<string, string>(key, value));
                    message.Items[key] = value;
                }
            }

            message.OptionalItems = items;
            return hasLogNumber && hasTime ? message : null;
        }
    }
}

namespace Ixdalin.Ace.Services.Framework.Events.Filters
{
    /// <summary>
    /// Selects the events from a log number on.
    /// </summary>
    public class EventFilter
    {
        /// <summary>
        /// EventFilter constructor.
        /// </summary>
        public EventFilter(string name, long startLogNo)
        {
            Name = name;
            StartLogNo = startLogNo;
        }

        /// <summary>Filter name.</summary>
        public string Name { get; }

        /// <summary>First log number handed on.</summary>
        public long StartLogNo { get; }
    }
}

namespace Ixdalin.Ace.Loggifier.Client.Exceptions
{
    /// <summary>
    /// Error codes of the event log client.
    /// </summary>
    public enum LoggifierErrorCode
    {
        /// <summary>The connection to the server failed.</summary>
        ClientRpcConnect,

        /// <summary>Reading from the server failed.</summary>
        ClientIncomingCallFailed
    }

    /// <summary>
    /// A failure of the event log client.
    /// </summary>
    public class LoggifierException : Exception
    {
        /// <summary>
        /// LoggifierException constructor.
        /// </summary>
        public LoggifierException(LoggifierErrorCode errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>What failed.</summary>
        public LoggifierErrorCode ErrorCode { get; }
    }
}

namespace Ixdalin.Ace.Events
{
    /// <summary>
    /// Event manager options.
    /// </summary>
    public class EventManagerOptions
    {
        /// <summary>Event log service host:port.</summary>
        public string MasterAddress { get; set; }

        /// <summary>Database connection.</summary>
        public string DbConnection { get; set; }

        /// <summary>Database driver.</summary>
        public string DbDriver { get; set; }
    }

    /// <summary>
    /// Creates event subscriptions.
    /// </summary>
    public interface IEventManager
    {
        /// <summary>Creates a subscription that hands events to the receiver.</summary>
        IEventSubscription CreateSubscription(IEventReceiver receiver);
    }

    /// <summary>
    /// A subscription to the event stream.
    /// </summary>
    public interface IEventSubscription : IDisposable
    {
        /// <summary>Connects and hands on the events that the filter selects.</summary>
        Task StartAsync(EventFilter filter);

        /// <summary>Ends the subscription.</summary>
        Task TerminateAsync();
    }

    /// <summary>
    /// Makes connections to the event log service.
    /// </summary>
    public interface ILoggifierAdapterFactory
    {
        /// <summary>Connects to host:port; a failure throws LoggifierException.</summary>
        Task<TextReader> ConnectAsync(string masterAddress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Makes TCP connections to the event log service.
    /// </summary>
    public class LoggifierAdapterFactory : ILoggifierAdapterFactory
    {
        /// <summary>
        /// Connects to host:port and reads it as text lines.
        /// </summary>
        public async Task<TextReader> ConnectAsync(string masterAddress, CancellationToken cancellationToken)
        {
            Guard.NotNull(masterAddress, nameof(masterAddress));
            var separator = masterAddress.LastIndexOf(':');
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(masterAddress.Substring(0, separator),
                    int.Parse(masterAddress.Substring(separator + 1), CultureInfo.InvariantCulture), cancellationToken);
                return new StreamReader(new NetworkStream(socket, ownsSocket: true));
            }
            catch (SocketException e)
            {
                socket.Dispose();
                throw new LoggifierException(LoggifierErrorCode.ClientRpcConnect,
                    $"Failed to connect to {masterAddress}: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// Receives what a subscription hands on.
    /// </summary>
    public interface IEventReceiver
    {
        /// <summary>Connection options.</summary>
        EventReceiverOptions Options { get; }

        /// <summary>Policy for connecting again.</summary>
        RetryPolicy RetryPolicy { get; }

        /// <summary>Ends the subscription.</summary>
        CancellationToken CancellationToken { get; }

        /// <summary>Takes one event.</summary>
        void OnMessageReceived(AceEvent message);

        /// <summary>Takes an alive message.</summary>
        void OnAliveFromServer();

        /// <summary>Takes a stop message.</summary>
        void OnStopFromServer();

        /// <summary>Takes a terminate message.</summary>
        void OnTerminateFromServer();
    }

    /// <summary>
    /// Options of an event receiver.
    /// </summary>
    public class EventReceiverOptions
    {
        /// <summary>
        /// EventReceiverOptions constructor.
        /// </summary>
        public EventReceiverOptions(bool useRetryOnStart, bool autoReconnect, TimeSpan? reconnectPause, TimeSpan? idleTimeout)
        {
            UseRetryOnStart = useRetryOnStart;
            AutoReconnect = autoReconnect;
            ReconnectPause = reconnectPause;
            IdleTimeout = idleTimeout;
        }

        /// <summary>Whether a failed first connection is retried.</summary>
        public bool UseRetryOnStart { get; }

        /// <summary>Whether a lost connection is made again.</summary>
        public bool AutoReconnect { get; }

        /// <summary>Pause before connecting again.</summary>
        public TimeSpan? ReconnectPause { get; }

        /// <summary>Idle timeout of the connection.</summary>
        public TimeSpan? IdleTimeout { get; }
    }

    /// <summary>
    /// Passes what a subscription hands on to the given actions.
    /// </summary>
    public class EventReceiver : IEventReceiver
    {
        private readonly Action<AceEvent> _onMessageReceived;
        private readonly Action _onAliveFromServer;
        private readonly Action _onStopFromServer;
        private readonly Action _onTerminateFromServer;

        /// <summary>
        /// EventReceiver constructor.
        /// </summary>
        public EventReceiver(string name, EventReceiverOptions options, RetryPolicy retryPolicy,
            Action<AceEvent> onMessageReceived, Action onAliveFromServer, Action onStopFromServer,
            Action onTerminateFromServer, CancellationToken cancellationToken)
        {
            Guard.NotNull(options, nameof(options));
            Guard.NotNull(retryPolicy, nameof(retryPolicy));
            Guard.NotNull(onMessageReceived, nameof(onMessageReceived));

            Options = options;
            RetryPolicy = retryPolicy;
            CancellationToken = cancellationToken;
            _onMessageReceived = onMessageReceived;
            _onAliveFromServer = onAliveFromServer;
            _onStopFromServer = onStopFromServer;
            _onTerminateFromServer = onTerminateFromServer;
        }

        /// <inheritdoc/>
        public EventReceiverOptions Options { get; }

        /// <inheritdoc/>
        public RetryPolicy RetryPolicy { get; }

        /// <inheritdoc/>
        public CancellationToken CancellationToken { get; }

        /// <inheritdoc/>
        public void OnMessageReceived(AceEvent message) => _onMessageReceived(message);

        /// <inheritdoc/>
        public void OnAliveFromServer() => _onAliveFromServer?.Invoke();

        /// <inheritdoc/>
        public void OnStopFromServer() => _onStopFromServer?.Invoke();

        /// <inheritdoc/>
        public void OnTerminateFromServer() => _onTerminateFromServer?.Invoke();
    }

    /// <summary>
    /// Creates subscriptions to the event log service named by the settings.
    /// </summary>
    public class EventManager : IEventManager
    {
        private readonly ISettingsProvider<EventManagerOptions> _settingsProvider;
        private readonly ILoggifierAdapterFactory _adapterFactory;

        /// <summary>
        /// EventManager constructor.
        /// </summary>
        public EventManager(ISettingsProvider<EventManagerOptions> settingsProvider, ILoggifierAdapterFactory adapterFactory)
        {
            Guard.NotNull(settingsProvider, nameof(settingsProvider));
            Guard.NotNull(adapterFactory, nameof(adapterFactory));

            _settingsProvider = settingsProvider;
            _adapterFactory = adapterFactory;
        }

        /// <inheritdoc/>
        public IEventSubscription CreateSubscription(IEventReceiver receiver)
        {
            Guard.NotNull(receiver, nameof(receiver));
            return new EventSubscription(_settingsProvider, _adapterFactory, receiver);
        }

        /// <summary>
        /// Reads the connection in the background, connecting again where the options say so.
        /// </summary>
        private class EventSubscription : IEventSubscription
        {
            private readonly ISettingsProvider<EventManagerOptions> _settingsProvider;
            private readonly ILoggifierAdapterFactory _adapterFactory;
            private readonly IEventReceiver _receiver;
            private readonly CancellationTokenSource _cts;
            private string _masterAddress;
            private TextReader _reader;
            private Task _reading = Task.CompletedTask;
            private long _nextLogNo;

            public EventSubscription(ISettingsProvider<EventManagerOptions> settingsProvider,
                ILoggifierAdapterFactory adapterFactory, IEventReceiver receiver)
            {
                _settingsProvider = settingsProvider;
                _adapterFactory = adapterFactory;
                _receiver = receiver;
                _cts = CancellationTokenSource.CreateLinkedTokenSource(receiver.CancellationToken);
            }

            public async Task StartAsync(EventFilter filter)
            {
                Guard.NotNull(filter, nameof(filter));
                _nextLogNo = filter.StartLogNo;
                _masterAddress = _settingsProvider.GetSettings().MasterAddress;
                _reader = _receiver.Options.UseRetryOnStart
                    ? await _receiver.RetryPolicy.ExecuteAsync(ConnectAsync, _cts.Token)
                    : await ConnectAsync();
                _reading = Task.Run(ReadAsync);
            }

            public Task TerminateAsync()
            {
                _cts.Cancel();
                return _reading;
            }

            public void Dispose()
            {
                _cts.Cancel();
                _reader?.Dispose();
                _cts.Dispose();
            }

            private Task<TextReader> ConnectAsync()
            {
                return _adapterFactory.ConnectAsync(_masterAddress, _cts.Token);
            }

            private async Task ReadAsync()
            {
                while (true)
                {
                    try
                    {
                        string line;
                        while ((line = await ReadLineAsync()) != null)
                        {
                            Dispatch(line);
                        }
                    }
                    catch (LoggifierException) when (_receiver.Options.AutoReconnect)
                    {
                    }

                    _reader.Dispose();
                    if (!_receiver.Options.AutoReconnect)
                    {
                        return;
                    }

                    await Task.Delay(_receiver.Options.ReconnectPause ?? TimeSpan.Zero, _cts.Token);
                    _reader = await _receiver.RetryPolicy.ExecuteAsync(ConnectAsync, _cts.Token);
                }
            }

            private async Task<string> ReadLineAsync()
            {
                try
                {
                    return await _reader.ReadLineAsync(_cts.Token);
                }
                catch (IOException e)
                {
                    throw new LoggifierException(LoggifierErrorCode.ClientIncomingCallFailed, e.Message, e);
                }
            }

            private void Dispatch(string line)
            {
                switch (line.Trim())
                {
                    case "ALIVE":
                        _receiver.OnAliveFromServer();
                        return;
                    case "STOP":
                        _receiver.OnStopFromServer();
                        return;
                    case "TERMINATE":
                        _receiver.OnTerminateFromServer();
                        return;
                }

                // Only telegrams after the last one handed on, so a reconnect replays nothing.
                var message = AceEvent.Parse(line);
                if (message != null && message.LogNumber >= _nextLogNo)
                {
                    _nextLogNo = message.LogNumber + 1;
                    _receiver.OnMessageReceived(message);
                }
            }
        }
    }
}
