using Confluent.Kafka;
using System;
using System.Threading.Tasks;

namespace Ixdalin.Ace.EventPublisher.Services
{
    /// <summary>
    /// Kafka publisher interface.
    /// </summary>
    public interface IKafkaTopicPublisher
    {
        /// <summary>
        /// Publishes the message to the Kafka topic.
        /// </summary>
        Task<Message<Null, string>> PublishAsync(string message);

        /// <summary>
        /// Event that is fired on a Kafka client error. The error received will be of type Error. This event will be raised on a background thread. 
        /// </summary>
        event EventHandler<Error> OnError;
    }
}
