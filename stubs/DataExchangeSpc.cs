// Stand-in for the ACE settings store (SPC, namespace IxdalinST_ACE): an INI-style file of
// [Topic] sections with key=value lines, named by the environment variable SPC_FILE, else spc.ini
// beside the executable.
using System;
using System.Collections.Generic;
using System.IO;

namespace IxdalinST_ACE
{
    /// <summary>
    /// Reads values from the settings store.
    /// </summary>
    public class DataExchangeSpc : IDisposable
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Opens the store; throws where its file is not there.
        /// </summary>
        public void Connect()
        {
            var path = Environment.GetEnvironmentVariable("SPC_FILE")
                ?? Path.Combine(AppContext.BaseDirectory, "spc.ini");
            var topic = string.Empty;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                var separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    topic = line.Substring(1, line.Length - 2).Trim();
                }
                else if (separator > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
                {
                    _values[topic + "/" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The value of key in topic, or null where either is absent.
        /// </summary>
        public string GetStringPar(string topic, string key)
        {
            return _values.TryGetValue(topic + "/" + key, out var value) ? value : null;
        }

        /// <summary>
        /// Closes the store.
        /// </summary>
        public void Dispose()
        {
            _values.Clear();
        }
    }
}
