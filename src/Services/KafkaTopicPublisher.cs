using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher.Configuration;
using Confluent.Kafka;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.Ace.EventPublisher.Services
{
    /// <summary>
    /// Configures and creates a Kafka producer which publishes to 'AnomalyDetection.AccessEvents' topic.
    /// </summary>
    public class KafkaTopicPublisher : IKafkaTopicPublisher, IDisposable
    {
        private const string TOPIC = "AnomalyDetection.AccessEvents";
        private const string CLIENT_ID = "AnomalyDetection.AceEventProcessor";
        private readonly ISettingsProvider<KafkaBrokerOptions> _settingsProvider;
        private IProducer<Null, string> _producer;
        private EventHandler<Error> _onError;
        private bool _disposed;
        private readonly object _sync = new object();

        /// <summary>
        /// KafkaTopicPublisher constructor.
        /// </summary>
        public KafkaTopicPublisher(ISettingsProvider<KafkaBrokerOptions> settingsProvider)
        {
            Guard.NotNull(settingsProvider, nameof(settingsProvider));
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Lazy getter of Producer.
        /// </summary>
        public IProducer<Null, string> Producer
        {
            get
            {
                // Double-checked creation under one lock so concurrent callers share a single
                // producer and the settings store is read at most once on success; if
                // CreateProducer throws, the next access tries again.
                lock (_sync)
                {
                    if (_producer == null)
                    {
                        _producer = CreateProducer(_settingsProvider.GetSettings());
                    }
                }
                return _producer;
            }
        }

        /// <summary>
        /// OnError Kafka event that can be subscribed.
        /// </summary>
        public event EventHandler<Error> OnError
        {
            add
            {
                // The producer's error handler raises the handlers added here.
                _onError += value;
            }
            remove
            {
                _onError -= value;
            }
        }

        /// <summary>
        /// Asynchronously publishes message to Kafka topic.
        /// </summary>
        public async Task<Message<Null, string>> PublishAsync(string message)
        {
            Guard.NotNull(message, nameof(message));
            // Delivery failures surface as exceptions to the awaiting caller (ProduceException, a
            // KafkaException) rather than as a returned message with an error code.
            var result = await Producer.ProduceAsync(TOPIC, new Message<Null, string>() { Value = message });

            return result.Message;
        }

        /// <summary>
        /// Dispose method declared by IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The protected Dispose method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Guarded so a second Dispose call does not dispose the producer twice.
            if (disposing && !_disposed)
            {
                // Skips the lazy getter, so disposing an instance that never published creates no
                // producer.
                _producer?.Dispose();

                _disposed = true;
            }
        }

        private IProducer<Null, string> CreateProducer(KafkaBrokerOptions options)
        {
            var producerConfig = new Dictionary<string, string>()
            {
                ["bootstrap.servers"] = options.BootstrapServers,
                ["client.id"] = CLIENT_ID,

                // Retry policy is restricted to avoid double publishing. see https://github.com/edenhill/librdkafka/wiki/Retriable-vs-non-retriable-errors 
                // https://github.com/edenhill/librdkafka/wiki/Message-delivery-semantics#ensuring-producer-side-reliability
                ["retries"] = "0", 
                // Local message timeout. 
                ["message.timeout.ms"] = "60000"
            };

            // Keys are typed Null, so no key serializer is given; values are sent as UTF-8 text.
            return new ProducerBuilder<Null, string>(producerConfig)
                .SetValueSerializer(Serializers.Utf8)
                .SetErrorHandler((producer, error) => _onError?.Invoke(this, error))
                .Build();
        }
    }
}
