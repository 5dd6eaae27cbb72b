/*
 * Checks three rules of the publisher: how the log-number store reads and saves its file, how the
 * event processor turns parsed telegram lines into JSON messages and moves the log number, and
 * that the service will not start without a reachable master. Each test builds its own objects,
 * and the processor test uses a fake publisher whose failure rule is chosen per message.
 */
using System.IO;
using System.Linq;
using Ixdalin.Ace.EventPublisher.Configuration;
using Ixdalin.Ace.EventPublisher.Services;
using Ixdalin.Ace.EventPublisher.State;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Services.Framework.Events;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixdalin.Ace.EventPublisher.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LogNumberLoadsAsZeroWithoutAReadableFileAndSavesOnlyChanges()
        {
            // The state folder does not exist yet, so the first Load finds no file at all.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "state", "lognumber");
            // The number is preset to 9 so the test shows that Load resets it to 0 rather than
            // keeping the old value.
            var manager = new LogNumberManager(path) { LogNumber = 9 };

            manager.Load();
            Assert.Equal(0, manager.LogNumber);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Negative text counts as unreadable and also loads as 0.
            File.WriteAllText(path, "-4");
            manager.Load();
            Assert.Equal(0, manager.LogNumber);

            // 4294967296 is one past the largest 32-bit unsigned value, so the number must be
            // stored in a wider type.
            File.WriteAllText(path, "4294967296");
            manager.Load();
            Assert.Equal(4294967296, manager.LogNumber);
            // With the file gone and the number unchanged since Load, Save must write nothing,
            // which the next assertion checks.
            File.Delete(path);
            manager.Save();
            Assert.False(File.Exists(path));

            manager.LogNumber = 4294967297;
            manager.Save();
            Assert.Equal("4294967297", File.ReadAllText(path));
        }

        [Fact]
        public void ProcessorMapsEventsInOrderAndKeepsTheLogNumberBeforeTheFirstFailedPublish()
        {
            // Only the second event's message carries the quoted correlation id "2", so only that
            // publish fails.
            var publisher = new FakePublisher() { Fails = message => message.Contains("\"2\"") };
            var logNumbers = new LogNumberManager(Path.Combine(Path.GetTempPath(), "unused"));
            var processor = new EventProcessor(publisher, logNumbers);

            // An empty persons.persid must become JSON null, and msgtext must win over fmt for
            // eventText.
            processor.Post(AceEvent.Parse(Telegram.Line(1, "fmt=Format|msgtext=Text|persons.persid=|areas.name=LOBBY")));
            processor.Post(AceEvent.Parse(Telegram.Line(2, "fmt=Format|persons.persid=1002|cards.cardid=4712")));
            processor.Post(AceEvent.Parse(Telegram.Line(3)));
            // Completing and then waiting ensures all three posted events have been handled before
            // the assertions run.
            processor.Complete();
            processor.Completion.Wait();

            var messages = publisher.Messages.Select(JObject.Parse).ToList();
            // All three messages reach the fake in order, including the one it fails.
            Assert.Equal(new[] { "1", "2", "3" }, messages.Select(m => (string)m["correlationId"]));
            Assert.Equal("Text", (string)messages[0]["eventText"]);
            Assert.Equal(JTokenType.Null, messages[0]["personId"].Type);
            Assert.Equal("LOBBY", (string)messages[0]["destinationAreaId"]);
            Assert.Equal("Format", (string)messages[1]["eventText"]);
            Assert.Equal("1002", (string)messages[1]["personId"]);
            // The log number stays at 1, the last event before the failed publish, even though
            // event 3 was published.
            Assert.Equal(1, logNumbers.LogNumber);
        }

        [Fact]
        public void StartReturnsFalseWhenNothingListensAtTheMasterAddress()
        {
            // Nothing listens on port 1, so connecting to the master fails.
            using var store = new TempStore("127.0.0.1:1", "127.0.0.1:9092");
            var logNumbers = new LogNumberManager(Path.Combine(store.Folder, "lognumber"));
            var eventManager = new EventManager(new EventManagerSettingsProvider(new AceLogger()), new LoggifierAdapterFactory());
            var service = new EventPublisherService(eventManager, new EventProcessor(new FakePublisher(), logNumbers), logNumbers);

            Assert.False(service.Start());
        }
    }
}
