using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Norvivia.Logging
{
    /// <summary>
    /// Static front end that forwards every call to one shared logger named "Default", created when
    /// this class is first used.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Creating this instance runs the Logger static constructor, so the first Log call throws
        /// if no provider assembly is found.
        /// </summary>
        private static readonly Logger _current = new Logger("Default");

        /// <summary>
        /// Create a local logger (with name/path)
        /// </summary>
        /// <param name="name">Logger name</param>
        public static Logger CreateLogger(string name) => new Logger(name);

        public static void Trace(string message) => _current.Trace(message);
        public static void Debug(string message) => _current.Debug(message);
        public static void Info(string message) => _current.Info(message);
        public static void Warning(string message) => _current.Warning(message);
        public static void Error(string message) => _current.Error(message);
        public static void Error(string message, Exception e) => _current.Error(message, e);
        public static void Fatal(string message, Exception e) => _current.Fatal(message, e);
        /// <summary>
        /// This resolves to the LoggerExtensions.DataTrace extension method, because Logger itself
        /// has no DataTrace member.
        /// </summary>
        public static void DataTrace(string direction, byte[] data) => _current.DataTrace(direction, data);
    }

    /// <summary>
    /// Wrapper for logger
    /// </summary>
    public class Logger
    {
        private const string LoggingDllPattern = "Norvivia.Common.*.dll";
        private static readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _currentLogger;

        /// <summary>
        /// Runs once per process, and every Logger shares the factory it loads. If it throws, the
        /// type can no longer be used.
        /// </summary>
        static Logger()
        {
            List<DirectoryInfo> dirs;
            // Scans for assemblies matching the pattern. The directories searched are placed in
            // the error message so a missing per-OS provider dll can be located.
            _loggerFactory = Norvivia.Common.Internal.ReflectionHelper.LoadTypeFromAssembly<ILoggerFactory>(LoggingDllPattern, out dirs)
                ?? throw new FileLoadException($"Could not found implementation of log provider. " +
                    $"Are you missing dll for specific OS? DIRS: {string.Join(", ", dirs)}");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Logger name</param>
        public Logger(string name)
        {
            // Each instance gets its own provider logger, keyed by the name passed in.
            _currentLogger = _loggerFactory.CreateLogger(name);
        }

        public void Trace(string message) => _currentLogger.Trace(message);
        public void Debug(string message) => _currentLogger.Debug(message);
        public void Info(string message) => _currentLogger.Info(message);
        public void Warning(string message) => _currentLogger.Warning(message);
        public void Error(string message) => _currentLogger.Error(message);
        public void Error(string message, Exception e) => _currentLogger.Error(message, e);
        public void Fatal(string message, Exception e) => _currentLogger.Fatal(message, e);
    }

    /// <summary>
    /// Logger extensions methods
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs message prefixed with its calling site
        /// </summary>
        /// <param name="l">Logger</param>
        /// <param name="message">Message</param>
        /// <param name="callsite">Message calling site</param>
        public static void TraceMethod(this Logger l, string message, [CallerMemberName] string callsite = null)
        {
            // The callsite is joined to the message by ": ", so "Load" and "started" become
            // "Load: started". A null callsite becomes "N/A".
            l.Trace($"{callsite ?? "N/A"}: {message}");
        }

        /// <summary>
        /// Logs validation information
        /// </summary> 
        /// <param name="l">Logger</param> 
        /// <param name="code">Validation code</param> 
        /// <param name="desc">Message</param>
        public static void Validation(this Logger l, int code, string desc) =>
            l.Warning($"Validation Exception: {code} : {desc}");

        /// <summary>
        /// Writes each byte as two uppercase hex digits separated by spaces, so {1, 255} becomes
        /// "01 FF". Passing null data throws.
        /// </summary>
        public static void DataTrace(this Logger l, string direction, byte[] data) =>
            l.Trace($"{direction}: {string.Join(" ", data.Select(d => d.ToString("X2")))}");
    }
}
