/*
 * Turns each received event into a camel-cased JSON access event, publishes it to a Kafka topic,
 * and advances the shared log number only for delivered events. A chain of three transform blocks
 * and one action block, linked with completion propagation, does the work: map the event,
 * serialize it, start the publish, then await each publish in order. Once any publish fails, the
 * log number stops advancing for the rest of this instance's life, so a restart resumes at the
 * failed event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher.Models;
using Ixdalin.Ace.EventPublisher.State;
using Ixdalin.Ace.Services.Framework.Events;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Ixdalin.Ace.EventPublisher.Services
{
    public class EventProcessor : IEventProcessor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(EventProcessor));

        private readonly IKafkaTopicPublisher _kafkaTopicPublisher;
        private readonly ILogNumberState _logNumberState;
        private readonly ITargetBlock<AceEvent> _processingMesh;
        private readonly JsonSerializer _jsonSerializer;
        /// <summary>
        /// This is set by the first failed publish and never cleared. Later successful publishes
        /// are still logged but no longer move the log number.
        /// </summary>
        private bool _publishFailed;

        public EventProcessor(IKafkaTopicPublisher kafkaTopicPublisher, ILogNumberState logNumberState)
        {
            Guard.NotNull(kafkaTopicPublisher, nameof(kafkaTopicPublisher));
            Guard.NotNull(logNumberState, nameof(logNumberState));

            _kafkaTopicPublisher = kafkaTopicPublisher;
            _logNumberState = logNumberState;

            _jsonSerializer = new JsonSerializer()
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            var transformToLogNumberAccessEventTuples = new TransformBlock<AceEvent, Tuple<long, AccessEvent>>(
                msg => Tuple.Create(msg.LogNumber, GetAccessEventFromDfsMessage(msg)));

            var transformToLogNumberJsonTuples = new TransformBlock<Tuple<long, AccessEvent>, Tuple<long, string>>(
                t => Tuple.Create(t.Item1, ConvertToJson(t.Item2)));

            // The publish starts without being awaited, so several publishes can overlap. Each
            // task travels with its log number to the last block.
            var transformToLogNumberTaskTuples = new TransformBlock<Tuple<long, string>, Tuple<long, Task>>(
                t => Tuple.Create(t.Item1, PublishToKafkaAsync(t.Item2)));

            // Awaits each publish in arrival order, so the saved log number only moves forward
            // through events that were delivered, and stops before the first one that failed, so a
            // restart sends it again.
            var updateLogNumberStateOnSuccessAction = new ActionBlock<Tuple<long, Task>>(
                t => UpdateLogNumberAfterPublishSucceededAsync(t.Item1, t.Item2));

            // Build mesh
            var linkOptions = new DataflowLinkOptions()
            {
                PropagateCompletion = true
            };

            // Completion flows down the chain, so calling Complete on the first block eventually
            // completes the action block whose Completion is exposed.
            transformToLogNumberAccessEventTuples.LinkTo(transformToLogNumberJsonTuples, linkOptions);
            transformToLogNumberJsonTuples.LinkTo(transformToLogNumberTaskTuples, linkOptions);
            transformToLogNumberTaskTuples.LinkTo(updateLogNumberStateOnSuccessAction, linkOptions);

            _processingMesh = transformToLogNumberAccessEventTuples;
            Completion = updateLogNumberStateOnSuccessAction.Completion;
        }

        public Task Completion { get; }

        public void Complete()
        {
            _processingMesh.Complete();
        }

        public void Post(AceEvent message)
        {
            Guard.NotNull(message, nameof(message));
            _processingMesh.Post(message);
        }

        private static AccessEvent GetAccessEventFromDfsMessage(AceEvent keyValueMessage)
        {
            // The log number doubles as the correlation id, and the creation time is converted to
            // UTC.
            var accessEvent = new AccessEvent()
            {
                CorrelationId = Convert.ToString(keyValueMessage.LogNumber),
                EventDate = keyValueMessage.CreationTime.UtcDateTime,
                EventType = keyValueMessage.MessageId,
            };

            // Text comes from msgtext when present, otherwise from fmt. With neither key,
            // EventText stays unset.
            if (keyValueMessage.Items.TryGetValue("msgtext", out var textMessage))
            {
                accessEvent.EventText = textMessage;
            }
            else if (keyValueMessage.Items.TryGetValue("fmt", out var fmtMessage))
            {
                accessEvent.EventText = fmtMessage;
            }

            if (keyValueMessage.Items.TryGetValue("devices.id", out var accessPointId))
            {
                accessEvent.AccessPointId = accessPointId;
            }

            // Person, area and class values come from the first matching key in OptionalItems and
            // are copied only when non-empty.
            var personId = keyValueMessage.OptionalItems.FirstOrDefault(kvp => kvp.Key == "persons.persid").Value;
            if (!string.IsNullOrEmpty(personId))
            {
                accessEvent.PersonId = personId;
            }

            if (keyValueMessage.Items.TryGetValue("cards.cardid", out var credentialId))
            {
                accessEvent.CredentialId = credentialId;
            }

            var destinationAreaId = keyValueMessage.OptionalItems.FirstOrDefault(kvp => kvp.Key == "areas.name").Value;
            if (!string.IsNullOrEmpty(destinationAreaId))
            {
                accessEvent.DestinationAreaId = destinationAreaId;
            }

            var personClassId = keyValueMessage.OptionalItems.FirstOrDefault(kvp => kvp.Key == "persons.persclass").Value;
            if (!string.IsNullOrEmpty(personClassId))
            {
                accessEvent.PersonClassId = personClassId;
            }

            return accessEvent;
        }

        private string ConvertToJson(AccessEvent accessEvent)
        {
            using (var jsonWriter = new StringWriter())
            {
                // Output is indented with camel-case names, so a property EventText is written as
                // eventText.
                _jsonSerializer.Serialize(jsonWriter, accessEvent);
                jsonWriter.Flush();
                return jsonWriter.ToString();
            }
        }

        /// <summary>
        /// A synchronous throw is turned into a faulted task, so the failure reaches the last block
        /// like an asynchronous one and the transform block does not fault.
        /// </summary>
        private Task PublishToKafkaAsync(string json)
        {
            try
            {
                return _kafkaTopicPublisher.PublishAsync(json);
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Failed to publish to queue: {0}", e.Message);
                var tcs = new TaskCompletionSource<bool>();
                tcs.SetException(e);
                return tcs.Task;
            }
        }

        private async Task UpdateLogNumberAfterPublishSucceededAsync(long logNumber, Task publishTask)
        {
            try
            {
                // A faulted publish throws here and is caught below.
                await publishTask;
                // Example: events 5, 6 and 7 are published and 6 fails. The number becomes 5 and
                // stays 5 after 7 succeeds, so a restart resumes at 6.
                if (!_publishFailed)
                {
                    _logNumberState.LogNumber = logNumber;
                }

                _logger.InfoFormat("Sent message lgnr={0}", logNumber);
            }
            catch (Exception e)
            {
                _publishFailed = true;
                _logger.ErrorFormat("Failed to send message lgnr={0}: {1}", logNumber, e.Message);
            }
        }
    }
}
