/*
 * Keeps the last published log number in memory under a lock and stores it as plain text in a
 * file. Load reads the file and falls back to 0 when the file is missing or its content is not a
 * non-negative number. Save rewrites the file only when the value differs from the one last loaded
 * or saved. IO errors from either method are logged and rethrown to the caller.
 */
using System.IO;
using log4net;

namespace Ixdalin.Ace.EventPublisher.State
{
    public class LogNumberManager : ILogNumberManager, ILogNumberState
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LogNumberManager));

        private readonly string _path;
        private long _logNumber;
        private readonly object _sync = new object();
        /// <summary>
        /// The start value of -1 can never come from a load, so the first Save after a fallback to
        /// 0 still writes the file.
        /// </summary>
        private long _persistedLogNumber = -1;

        public LogNumberManager(string path)
        {
            Common.Guard.NotNull(path, nameof(path));

            _path = path;
        }

        public long LogNumber
        {
            get { lock (_sync) return _logNumber; }
            set { lock (_sync) _logNumber = value; }
        }

        public void Load()
        {
            _logger.DebugFormat("Loading log number from file {0}", _path);

            try
            {
                if (!File.Exists(_path))
                {
                    _logger.Info("Log number file path does not exist, resetting log number to 0");
                    LogNumber = 0;
                    return;
                }

                var str = File.ReadAllText(_path, System.Text.Encoding.UTF8);
                // A negative or non-numeric file content resets the number to 0 and replay starts
                // from 1.
                if (!long.TryParse(str, out var logNumber) || logNumber < 0)
                {
                    _logger.WarnFormat("Failed to parse log number, defaulting to 0: {0}", str);
                    LogNumber = 0;
                    return;
                }

                _logger.InfoFormat("Loaded log number: {0}", logNumber);
                LogNumber = logNumber;

                lock (_sync)
                    _persistedLogNumber = LogNumber;
            }
            catch (IOException ex)
            {
                _logger.WarnFormat("Error loading log number from {0}: {1}", _path, ex.Message);
                throw;
            }
        }

        public void Save()
        {
            // The whole check and write run under the lock. LogNumber's own lock is re-entered by
            // the same thread, which C# monitors allow.
            lock (_sync)
            {
                if (_persistedLogNumber == LogNumber)
                {
                    return;
                }

                _logger.DebugFormat("Saving log number to file {0}", _path);

                try
                {
                    // Ensure folder for file exists
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));

                    // CreateText overwrites the file with the number as decimal text, such as
                    // 1042, which Load parses back.
                    using (var writer = File.CreateText(_path))
                    {
                        writer.Write(LogNumber);
                    }

                    _persistedLogNumber = LogNumber;
                }
                catch (IOException ex)
                {
                    _logger.WarnFormat("Error saving log number to {0}: {1}", _path, ex.Message);
                    throw;
                }
            }
        }
    }
}
