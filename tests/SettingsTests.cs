/*
 * Checks that both settings providers read their values from a temporary store. It also checks
 * that, when the store's file is missing, each provider logs an error with a fixed prefix and
 * rethrows the FileNotFoundException.
 */
using System.IO;
using Ixdalin.Ace.EventPublisher.Configuration;
using Xunit;

namespace Ixdalin.Ace.EventPublisher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ProvidersReadTheirKeysFromTheStore()
        {
            // The two brokers are given as one comma-separated string and must come back
            // unchanged.
            using var store = new TempStore("127.0.0.1:5010", "127.0.0.1:9092,127.0.0.1:9093");
            var logger = new RecordingLogger();

            var eventManagerOptions = new EventManagerSettingsProvider(logger).GetSettings();
            var kafkaOptions = new KafkaBrokerSettingsProvider(logger).GetSettings();

            Assert.Equal("127.0.0.1:5010", eventManagerOptions.MasterAddress);
            // The connection string and driver are not arguments here, so they come from the fixed
            // contents the temporary store writes.
            Assert.Equal("Server=db", eventManagerOptions.DbConnection);
            Assert.Equal("odbc", eventManagerOptions.DbDriver);
            Assert.Equal("127.0.0.1:9092,127.0.0.1:9093", kafkaOptions.BootstrapServers);
            Assert.Empty(logger.Errors);
        }

        [Fact]
        public void ProvidersLogAndRethrowWhenTheStoreCannotBeOpened()
        {
            using var store = new TempStore("127.0.0.1:5010", "127.0.0.1:9092");
            // Removing this file leaves the store unopenable for both providers.
            File.Delete(store.SpcFile);
            var logger = new RecordingLogger();

            Assert.Throws<FileNotFoundException>(() => new EventManagerSettingsProvider(logger).GetSettings());
            Assert.Throws<FileNotFoundException>(() => new KafkaBrokerSettingsProvider(logger).GetSettings());

            // Each provider logs exactly one error before rethrowing, so two providers give two
            // errors.
            Assert.Equal(2, logger.Errors.Count);
            Assert.All(logger.Errors, error => Assert.StartsWith("Failed to connect to ACE: ", error));
        }
    }
}
