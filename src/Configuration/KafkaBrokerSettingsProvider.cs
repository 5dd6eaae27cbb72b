/*
 * Reads the Kafka bootstrap server list from the AnomalyDetection topic of a DataExchangeSpc
 * client and wraps it in KafkaBrokerOptions. Each GetSettings call opens, connects and disposes
 * its own client, so the value is read fresh every time. A connect or read failure is logged and
 * rethrown.
 */
using IxdalinST_ACE;
using Ixdalin.Ace.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.Ace.EventPublisher.Configuration
{
    /// <summary>
    /// Kafka broker settings provider.
    /// </summary>
    public class KafkaBrokerSettingsProvider : ISettingsProvider<KafkaBrokerOptions>
    {
        private readonly IAceLogger _logger;
        private const string AnomalySpcTopic = "AnomalyDetection";
        private const string KafkaSpcKey = "KafkaBootstrapServers";

        /// <summary>
        /// KafkaBrokerSettingsProvider constructor.
        /// </summary>
        public KafkaBrokerSettingsProvider(IAceLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets Kafka options from SPC.
        /// </summary>
        public KafkaBrokerOptions GetSettings()
        {
            return GetSettings(null);
        }

        /// <summary>
        /// Gets Kafka options from SPC.
        /// </summary>
        public KafkaBrokerOptions GetSettings(IDictionary<string, string> parameters)
        {
            try
            {
                // The using block disposes the client on both the return and the exception path.
                using (var spClient = new DataExchangeSpc())
                {
                    spClient.Connect();
                    return GetKafkaBrokerOptions(spClient);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to connect to ACE: {0}", ex.Message);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        private KafkaBrokerOptions GetKafkaBrokerOptions(DataExchangeSpc spClient)
        {
            // The value is passed through as read, expected as a comma separated host:port list,
            // with no check for empty.
            var bootstrapServers = spClient.GetStringPar(AnomalySpcTopic, KafkaSpcKey);

            _logger.LogInformation("Kafka bootstrap servers set to: {0}", bootstrapServers);
            return new KafkaBrokerOptions()
            {
                BootstrapServers = bootstrapServers
            };
        }
    }
}
