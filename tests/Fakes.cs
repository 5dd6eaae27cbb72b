/*
 * Test doubles and fixtures for the end-to-end tests: a publisher and a logger that record what
 * they get, a TCP server that sends fixed telegram lines, a temporary settings store found through
 * SPC_FILE, and a builder of telegram lines. A TelegramServer is created first and its Address is
 * written into a TempStore as PS_MASTER. TempStore sets a process-wide environment variable, which
 * is why the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Confluent.Kafka;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.EventPublisher.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Ace.EventPublisher.Tests
{
    /// <summary>
    /// Records what is published; fails the messages that Fails accepts.
    /// </summary>
    public class FakePublisher : IKafkaTopicPublisher
    {
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// Accepts no message by default, so no publish fails unless a test sets this.
        /// </summary>
        public Func<string, bool> Fails { get; set; } = message => false;

        public TimeSpan Delay { get; set; }

        /// <summary>
        /// Handlers are neither stored nor raised.
        /// </summary>
        public event EventHandler<Error> OnError { add { } remove { } }

        public async Task<Message<Null, string>> PublishAsync(string message)
        {
            // The message is recorded before the delay and the failure check, so failed messages
            // are listed too; the lock covers calls that overlap during Delay.
            lock (Messages)
            {
                Messages.Add(message);
            }

            await Task.Delay(Delay);
            if (Fails(message))
            {
                throw new KafkaException(ErrorCode.Local_MsgTimedOut);
            }

            return new Message<Null, string>() { Value = message };
        }
    }

    /// <summary>
    /// Records the errors logged.
    /// </summary>
    public class RecordingLogger : IAceLogger
    {
        public List<string> Errors { get; } = new List<string>();

        public void LogCritical(string message, params object[] args) { }

        public void LogDebug(string message, params object[] args) { }

        /// <summary>
        /// Only errors are kept, formatted with string.Format, so a message's placeholders must
        /// match its args.
        /// </summary>
        public void LogError(string message, params object[] args) => Errors.Add(string.Format(message, args));

        public void LogInformation(string message, params object[] args) { }

        public void LogTrace(string message, params object[] args) { }

        public void LogWarning(string message, params object[] args) { }
    }

    /// <summary>
    /// Plays the event log service: sends the lines to the first client and keeps it connected.
    /// </summary>
    public sealed class TelegramServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Address reads the port actually bound after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;

        public TelegramServer(params string[] lines)
        {
            _listener.Start();
            // Only the first connection is accepted, and it stays open until Dispose, so the
            // client never reaches end of stream after the last line.
            _listener.AcceptTcpClientAsync().ContinueWith(accept =>
            {
                _client = accept.Result;
                var writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
                // The trailing newline completes the last line for a line reader; AutoFlush sends
                // the text even though the writer is never disposed.
                writer.Write(string.Join("\n", lines) + "\n");
            });
        }

        public string Address => "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }

    /// <summary>
    /// A temporary folder with a settings store that names the event stream and the broker.
    /// </summary>
    public sealed class TempStore : IDisposable
    {
        public TempStore(string masterAddress, string bootstrapServers)
        {
            Folder = Directory.CreateTempSubdirectory().FullName;
            SpcFile = Path.Combine(Folder, "spc.ini");
            // The settings store splits each line at its first '=', so DB_CONNECTION=Server=db
            // keeps the value Server=db.
            File.WriteAllText(SpcFile, $"[Global]\nPS_MASTER={masterAddress}\nDB_CONNECTION=Server=db\nDB_DRIVER=odbc\n"
                + $"[AnomalyDetection]\nKafkaBootstrapServers={bootstrapServers}\n");
            Environment.SetEnvironmentVariable("SPC_FILE", SpcFile);
        }

        public string Folder { get; }

        public string SpcFile { get; }

        public void Dispose()
        {
            // Clearing the variable keeps a later test from reading a deleted store.
            Environment.SetEnvironmentVariable("SPC_FILE", null);
            Directory.Delete(Folder, true);
        }
    }

    public static class Telegram
    {
        public static string Line(long logNumber, string fields = "msgtext=Access granted")
        {
            // The seconds digit is logNumber % 10, so the time stays valid for any log number: 3
            // gives 08:00:03Z and 12 gives 08:00:02Z.
            return $"lgnr={logNumber}|msgid=ACCESS_GRANTED|time=2026-12-01T08:00:0{logNumber % 10}Z|{fields}";
        }
    }
}
