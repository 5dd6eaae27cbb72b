/*
 * Entry point that sets up file logging in a static constructor, builds an Autofac container
 * wiring the publisher's services, and runs EventPublisherProcess under a CoreProcessAdapter until
 * the adapter's Completion task finishes. Logging has to exist before Main, because Main and
 * CreateContainer both write through the static logger. A single LogNumberManager instance serves
 * as the manager the process loads and saves and as the state the service reads and the processor
 * advances, so all of them see the same number.
 */
using System;
using System.IO;
using System.Reflection;
using Autofac;
using Ixdalin.Ace.CoreProcess.Framework;
using Ixdalin.Ace.CoreProcess.Native;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher;
using Ixdalin.Ace.EventPublisher.Configuration;
using Ixdalin.Ace.EventPublisher.Services;
using Ixdalin.Ace.EventPublisher.State;
using Ixdalin.Ace.Events;
using log4net;
using log4net.Appender;
using log4net.Layout;

namespace Ixdalin.Ace.EventPublisher
{
    public partial class Program
    {
        /// <summary>
        /// Each entry shows the time and short date, the logger name padded or cut to fifty
        /// characters, and the thread. The next line holds the level padded to twelve characters
        /// and the message, followed by a blank line.
        /// </summary>
        private const string LogPattern = "%date{HH:mm:ss.fff dd-MM-yy} %-50.50logger [%thread]%newline%-12level %message%newline%newline";

        private static RollingFileAppender _fileAppender;
        private static ILog _logger;

        static Program()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // CodeBase is a file URI. Its path is unescaped to get the folder that holds the
            // executable.
            UriBuilder uri = new UriBuilder(assembly.CodeBase);
            var path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

            // Logs go to a Log folder beside the executable's parent folder when that folder
            // exists, so app\bin logs to app\Log. Under a debugger, or when the folder is missing,
            // logs go next to the executable.
            var logPath = Path.Combine(Directory.GetParent(path).FullName, "Log");
            if (System.Diagnostics.Debugger.IsAttached || !Directory.Exists(logPath))
            {
                logPath = path;
            }

            ConfigureLogging(logPath, $"{assembly.GetName().Name}.log");
        }

        public static void Main(string[] args)
        {
            _logger.InfoFormat("Command line args: {0}", string.Join(" ", args));

            var container = CreateContainer(new ContainerBuilder());

            using (var adapter = new CoreProcessAdapter())
            {
                var eventPublisherProcess = container.Resolve<EventPublisherProcess>();
                adapter.Initialize(eventPublisherProcess);

                _logger.Debug("Starting event publisher process...");
                // Start receives the command-line arguments. On false, Main logs a warning and
                // returns without waiting.
                if (adapter.Start(args))
                {
                    _logger.Debug("Event publisher process started, entering run loop...");

                    // This blocks the main thread until the adapter completes. The adapter is
                    // disposed only after that.
                    adapter.Completion.Wait();
                    _logger.Debug("Event publisher process completed, exiting run loop");
                }
                else
                {
                    _logger.Warn("Failed to start event publisher process");
                }
            }
        }

        private static IContainer CreateContainer(ContainerBuilder builder)
        {
            _logger.Debug("Creating container...");

            // The log-number file lives under the current user's roaming application data folder,
            // in a fixed subfolder.
            var accessEngineDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var lastLogNumberFile = Path.Combine(
                accessEngineDataPath,
                @"Ixdalin\AnomalyDetection.AceEventProvider\lognumber");

            builder.RegisterType<EventManager>().As<IEventManager>();
            builder.Register(context => new AceLogger()).As<IAceLogger>();
            builder.RegisterType<EventProcessor>().As<IEventProcessor>().SingleInstance();
            builder.RegisterType<EventReceiver>().As<IEventReceiver>();
            builder.RegisterType<KafkaTopicPublisher>().As<IKafkaTopicPublisher>().SingleInstance();
            // This is registered under both interfaces as one shared instance. The number the
            // processor writes is therefore the same one the process saves and the service reads
            // at start.
            builder.RegisterType<LogNumberManager>().As<ILogNumberManager>()
                .As<ILogNumberState>()
                .WithParameter("path", lastLogNumberFile)
                .SingleInstance();
            builder.RegisterType<LoggifierAdapterFactory>().As<ILoggifierAdapterFactory>().SingleInstance();
            builder.RegisterType<EventManagerSettingsProvider>().As<ISettingsProvider<EventManagerOptions>>().SingleInstance();
            builder.RegisterType<KafkaBrokerSettingsProvider>().As<ISettingsProvider<KafkaBrokerOptions>>().SingleInstance();
            builder.RegisterType<EventPublisherService>().As<IEventPublisherService>().SingleInstance();
            builder.RegisterType<EventPublisherProcess>().AsSelf().SingleInstance();

            _logger.Debug("Container configured");

            return builder.Build();
        }

        private static void ConfigureLogging(string logPath, string logFileName)
        {
            _fileAppender = new RollingFileAppender()
            {
                File = Path.Combine(logPath, logFileName),
                Layout = new PatternLayout(LogPattern)
            };
            // ActivateOptions applies the File and Layout settings set above. Without it the
            // appender would not open its file.
            _fileAppender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), _fileAppender);
            _logger = LogManager.GetLogger(typeof(Program));
        }
    }
}
