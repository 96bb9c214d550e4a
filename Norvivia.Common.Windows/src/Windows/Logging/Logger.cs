/*
 * Formats each logging call as one line of level, bracketed name and message, appending the
 * exception's text when one is given, and sends it to System.Diagnostics.Trace.
 */
using System;
using Norvivia.Logging;

namespace Norvivia.Common.Windows.Logging
{
    /// <summary>
    /// Writes one line a call through System.Diagnostics.Trace, so the listeners come from the
    /// program's config file.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Set once by the constructor and placed in brackets on every line; a null name leaves the
        /// brackets empty.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Logger name</param>
        public Logger(string name)
        {
            _name = name;
        }

        public void Trace(string message) => Write("TRACE", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);
        public void Fatal(string message, Exception exception) => Write("FATAL", message, exception);

        /// <summary>
        /// Logger("Db").Error("failed") writes "ERROR [Db] failed"; passing exception e adds a
        /// space and e.ToString().
        /// </summary>
        private void Write(string level, string message, Exception exception = null) =>
            System.Diagnostics.Trace.WriteLine(exception == null
                ? $"{level} [{_name}] {message}"
                : $"{level} [{_name}] {message} {exception}");
    }
}
