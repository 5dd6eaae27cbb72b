/*
 * Reads the event manager's master address, database connection and database driver from the
 * Global topic of a DataExchangeSpc client and returns them as EventManagerOptions. Each
 * GetSettings call opens its own client, connects, reads the three string parameters and disposes
 * the client, so nothing is cached between calls. The parameterless overload forwards null to the
 * dictionary overload. A failure to connect or read is logged with its message and rethrown.
 */
using IxdalinST_ACE;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.Ace.EventPublisher.Configuration
{
    /// <summary>
    /// Event manager options settings provider.
    /// </summary>
    public class EventManagerSettingsProvider : ISettingsProvider<EventManagerOptions>
    {
        private readonly IAceLogger _logger;
        private const string GlobalSpcTopic = "Global";
        private const string MasterSpcKey = "PS_MASTER";
        private const string DbConnectionSpcKey = "DB_CONNECTION";
        private const string DbDriverSpcKey = "DB_DRIVER";

        /// <summary>
        /// EventManagerSettingsProvider constructor.
        /// </summary>
        public EventManagerSettingsProvider(IAceLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets Event manager options from SPC.
        /// </summary>
        public EventManagerOptions GetSettings()
        {
            return GetSettings(null);
        }

        /// <summary>
        /// Gets Event manager options from SPC
        /// </summary>
        public EventManagerOptions GetSettings(IDictionary<string, string> parameters)
        {
            try
            {
                // The using block disposes the client whether the read returns normally or throws.
                using (var spClient = new DataExchangeSpc())
                {
                    spClient.Connect();
                    return GetAceEventManagerOptions(spClient);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to connect to ACE: {0}", ex.Message);
                // A bare throw rethrows the original exception with its stack trace; only its
                // message text goes to the log.
                throw;
            }
        }

        private EventManagerOptions GetAceEventManagerOptions(DataExchangeSpc spClient)
        {
            // The three values are read one after another with no check for empty results, and are
            // passed into the options exactly as returned.
            var masterAddress = spClient.GetStringPar(GlobalSpcTopic, MasterSpcKey);
            var dbConnection = spClient.GetStringPar(GlobalSpcTopic, DbConnectionSpcKey);
            var dbDriver = spClient.GetStringPar(GlobalSpcTopic, DbDriverSpcKey);

            // Only the master address is logged; the database connection and driver values are not
            // written to the log.
            _logger.LogInformation("ACE master address set to: {0}", masterAddress);
            return new EventManagerOptions()
            {
                MasterAddress = masterAddress,
                DbConnection = dbConnection,
                DbDriver = dbDriver
            };
        }
    }
}
