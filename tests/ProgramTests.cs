/*
 * Checks end to end what the built program publishes and which log number it saves. Run builds a
 * mock Kafka cluster, a TelegramServer holding the given lines and a TempStore naming both, and
 * optionally seeds the saved log number file. It then starts the program, reads the topic until
 * the expected count arrives or 30 seconds pass, sends SIGTERM, drains what remains and returns
 * the messages sorted by correlationId together with the saved file's text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixdalin.Ace.EventPublisher.Tests
{
    /// <summary>
    /// Runs the built program as its users start it: a settings store named by SPC_FILE, the event
    /// stream on a local TCP server, the Kafka client's mock cluster as the broker, SIGTERM to end.
    /// </summary>
    public class ProgramTests
    {
        private const string Topic = "AnomalyDetection.AccessEvents";

        /// <summary>
        /// Resolves only where a libc is present, so these tests need a Unix-like host; signal 15
        /// is SIGTERM.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        [Fact]
        public void PublishesEachTelegramAndKeepsTheLastLogNumber()
        {
            var logFile = Path.Combine(AppContext.BaseDirectory, "Ixdalin.Ace.EventPublisher.log");
            File.Delete(logFile);

            // ALIVE is a control line and no event, so three messages are expected from four
            // lines.
            var (messages, logNumber) = Run(null, 3, Telegram.Line(1), "ALIVE", Telegram.Line(2, "fmt=Denied"), Telegram.Line(3));

            // The assertion expects each message's correlationId to carry the telegram's lgnr.
            Assert.Equal(new[] { "1", "2", "3" }, messages.Select(m => (string)m["correlationId"]));
            Assert.Equal("ACCESS_GRANTED", (string)messages[0]["eventType"]);
            Assert.Equal("Denied", (string)messages[1]["eventText"]);
            // The saved file is expected to hold the last log number published.
            Assert.Equal("3", logNumber);
            Assert.Contains("Ixdalin.Ace.EventPublisher.Program", File.ReadAllText(logFile));
        }

        [Fact]
        public void ResumesAfterTheSavedLogNumber()
        {
            // With 2 saved, telegrams 1 and 2 are expected to be skipped, leaving 3 and 4.
            var (messages, logNumber) = Run("2", 2, Telegram.Line(1), Telegram.Line(2), Telegram.Line(3), Telegram.Line(4));

            Assert.Equal(new[] { "3", "4" }, messages.Select(m => (string)m["correlationId"]));
            Assert.Equal("4", logNumber);
        }

        private static (List<JObject> Messages, string LogNumber) Run(string savedLogNumber, int expected, params string[] telegrams)
        {
            var config = new AdminClientConfig() { BootstrapServers = "localhost:1" };
            // This setting makes the client start an in-process mock cluster, so its broker
            // address has to be read from the metadata below.
            config.Set("test.mock.num.brokers", "1");
            using var cluster = new AdminClientBuilder(config).Build();
            var broker = cluster.GetMetadata(TimeSpan.FromSeconds(10)).Brokers[0];
            var bootstrapServers = $"{broker.Host}:{broker.Port}";
            // The mock cluster creates the topic, with several partitions, when its metadata is asked
            // for; the messages are read from all of them and put in log number order.
            var partitions = cluster.GetMetadata(Topic, TimeSpan.FromSeconds(10)).Topics[0].Partitions;

            using var server = new TelegramServer(telegrams);
            using var store = new TempStore(server.Address, bootstrapServers);
            var logNumberFile = Path.Combine(store.Folder, ".config", @"Ixdalin\AnomalyDetection.AceEventProvider\lognumber");
            // The folder is created so a saved number can be seeded; the file is read again after
            // exit, which throws if it was never written.
            Directory.CreateDirectory(Path.GetDirectoryName(logNumberFile));
            if (savedLogNumber != null)
            {
                File.WriteAllText(logNumberFile, savedLogNumber);
            }

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Ixdalin.Ace.EventPublisher.dll"));
            start.Environment["HOME"] = store.Folder;
            // .NET on Unix places the configuration folder under XDG_CONFIG_HOME when set, else
            // under HOME/.config; removing it points the child at the temporary folder.
            start.Environment.Remove("XDG_CONFIG_HOME");
            using var program = Process.Start(start);

            var consumerConfig = new ConsumerConfig() { BootstrapServers = bootstrapServers, GroupId = "tests" };
            using var consumer = new ConsumerBuilder<Ignore, string>(consumerConfig).Build();
            // Reading every partition from its start makes the result independent of group offsets
            // and of the partition each message lands in.
            consumer.Assign(partitions.Select(p => new TopicPartitionOffset(Topic, p.PartitionId, Offset.Beginning)));
            var messages = new List<JObject>();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (messages.Count < expected && DateTime.UtcNow < deadline)
            {
                var result = consumer.Consume(TimeSpan.FromMilliseconds(200));
                if (result != null)
                {
                    messages.Add(JObject.Parse(result.Message.Value));
                }
            }

            kill(program.Id, 15);
            Assert.True(program.WaitForExit(20000));
            // Messages that arrive after the count was reached are still collected, so extra
            // publishes show up in the assertions.
            for (var result = consumer.Consume(500); result != null; result = consumer.Consume(500))
            {
                messages.Add(JObject.Parse(result.Message.Value));
            }

            // Sorting by the numeric correlationId restores log number order, which is lost across
            // partitions.
            return (messages.OrderBy(m => (long)m["correlationId"]).ToList(), File.ReadAllText(logNumberFile));
        }
    }
}
