using System;
using System.Linq;

namespace CyvaVio.Implementations
{
    /// <summary>
    /// Reads "-name value" pairs from the command line. Names are compared ignoring case.
    /// </summary>
    public sealed class StartupOptions
    {
        private readonly string[] _options;

        public StartupOptions(string[] commandLineArgs)
        {
            _options = commandLineArgs;
        }

        public bool ContainsOption(string option)
        {
            return _options.Contains(option, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The argument after the name; null when the name is absent or last.
        /// </summary>
        public string GetOption(string name)
        {
            var index = Array.FindIndex(_options, i => string.Equals(i, name, StringComparison.OrdinalIgnoreCase));

            if (index < 0 || index == _options.Length - 1)
            {
                return null;
            }

            return _options[index + 1];
        }
    }
}
