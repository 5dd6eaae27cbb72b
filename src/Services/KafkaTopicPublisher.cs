using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher.Configuration;
using Confluent.Kafka;
using Confluent.Kafka.Serialization;
using System;
using System.Collections.Generic;
using System.Text;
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
        private Producer<Null, string> _producer;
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
        public Producer<Null, string> Producer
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
                // Touching Producer here creates the producer, so subscribing or unsubscribing
                // reads the settings store and can throw on a connection failure.
                Producer.OnError += value;
            }
            remove
            {
                Producer.OnError -= value;
            }
        }

        /// <summary>
        /// Asynchronously publishes message to Kafka topic.
        /// </summary>
        public async Task<Message<Null, string>> PublishAsync(string message)
        {
            Guard.NotNull(message, nameof(message));
            var result = await Producer.ProduceAsync(TOPIC, null, message);
            // A null Error also counts as a failure, because null never equals NoError, so only an
            // explicit NoError result is returned.
            if (result.Error?.Code != ErrorCode.NoError)
            {
                // Delivery failures surface as exceptions to the awaiting caller rather than as a
                // returned message with an error code.
                throw new KafkaException(result.Error);
            }

            return result;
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
                // Goes through the lazy getter, so disposing an instance that never published
                // first creates a producer just to dispose it.
                Producer.Dispose();

                _disposed = true;
            }
        }

        private static Producer<Null, string> CreateProducer(KafkaBrokerOptions options)
        {
            var producerConfig = new Dictionary<string, object>()
            {
                ["bootstrap.servers"] = options.BootstrapServers,
                ["client.id"] = CLIENT_ID,

                // Retry policy is restricted to avoid double publishing. see https://github.com/edenhill/librdkafka/wiki/Retriable-vs-non-retriable-errors 
                // https://github.com/edenhill/librdkafka/wiki/Message-delivery-semantics#ensuring-producer-side-reliability
                ["retries"] = 0, 
                ["default.topic.config"] = new Dictionary<string, object>()
                {
                    // Local message timeout. 
                    ["message.timeout.ms"] = 60000
                }
            };

            // Keys are typed Null, so no key serializer is given; values are sent as UTF-8 text.
            return new Producer<Null, string>(producerConfig, null, new StringSerializer(Encoding.UTF8));
        }
    }
}
