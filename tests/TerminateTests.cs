/*
 * Checks that terminating the process several times at once stops the service only once and saves
 * the number of the last published event. A local telegram server supplies three lines, and the
 * fake publisher waits two seconds per message. A counting wrapper around the real service records
 * how often Stop is reached.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.EventPublisher.Configuration;
using Ixdalin.Ace.EventPublisher.Services;
using Ixdalin.Ace.EventPublisher.State;
using Ixdalin.Ace.Events;
using Xunit;

namespace Ixdalin.Ace.EventPublisher.Tests
{
    public class TerminateTests
    {
        /// <summary>
        /// Counts the stops of the service it passes on to.
        /// </summary>
        private class CountingService : IEventPublisherService
        {
            private readonly IEventPublisherService _service;

            public CountingService(IEventPublisherService service)
            {
                _service = service;
            }

            /// <summary>
            /// Incremented atomically because Stop can be called from several threads at once.
            /// </summary>
            public int Stops;

            public bool Start() => _service.Start();

            public bool Stop()
            {
                Interlocked.Increment(ref Stops);
                return _service.Stop();
            }
        }

        [Fact]
        public void TerminateStopsDrainsAndSavesOnceHoweverOftenAsked()
        {
            using var server = new TelegramServer(Telegram.Line(1), Telegram.Line(2), Telegram.Line(3));
            using var store = new TempStore(server.Address, "127.0.0.1:9092");
            var logNumberFile = Path.Combine(store.Folder, "lognumber");
            var logNumbers = new LogNumberManager(logNumberFile);
            // The delay keeps publishing in progress, so the terminate calls must drain work still
            // under way.
            var publisher = new FakePublisher() { Delay = System.TimeSpan.FromSeconds(2) };
            var eventManager = new EventManager(new EventManagerSettingsProvider(new AceLogger()), new LoggifierAdapterFactory());
            var service = new CountingService(new EventPublisherService(eventManager, new EventProcessor(publisher, logNumbers), logNumbers));
            var process = new EventPublisherProcess(service, logNumbers);

            process.OnInitialize();
            // Waits up to ten seconds for all three telegrams to reach the fake publisher.
            SpinWait.SpinUntil(() => publisher.Messages.Count == 3, 10000);
            // Three concurrent terminate calls; the assertions below require a single stop and a
            // single save.
            Parallel.Invoke(process.OnTerminate, process.OnTerminate, process.OnTerminate);

            Assert.Equal(1, service.Stops);
            // The saved text must be the number of the third and last event.
            Assert.Equal("3", File.ReadAllText(logNumberFile));
        }
    }
}
