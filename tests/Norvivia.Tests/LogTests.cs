/*
 * Captures Log output with a TraceListener that records every line written to it. The listener is
 * added in the constructor and removed in Dispose, so it is registered only while one test
 * instance lives. The tests then match lines in the "LEVEL [logger] message" form written by the
 * static Log, a named logger and the extension methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Norvivia.Logging;
using Xunit;

namespace Norvivia.Tests
{
    public class LogTests : IDisposable
    {
        private readonly Lines _lines = new Lines();

        public LogTests() => Trace.Listeners.Add(_lines);

        public void Dispose() => Trace.Listeners.Remove(_lines);

        [Fact]
        public void WritesLevelNameAndMessageToTheTraceListeners()
        {
            Log.Info("started");
            Log.CreateLogger("Orders").Fatal("stopped", new InvalidOperationException("disk full"));

            Assert.Contains("INFO [Default] started", _lines.Written);
            Assert.Contains(_lines.Written, l => l.StartsWith("FATAL [Orders] stopped") && l.Contains("disk full"));
        }

        [Fact]
        public void ExtensionsFormatTheirLines()
        {
            var logger = Log.CreateLogger("Wire");
            Log.DataTrace("out", new byte[] { 1, 255 });
            logger.TraceMethod("started");
            logger.Validation(7, "Name is empty");

            Assert.Contains("TRACE [Default] out: 01 FF", _lines.Written);
            // TraceMethod is expected to put the calling method's name, which here is this test's
            // own name, before the message.
            Assert.Contains(_lines.Written, l => l.StartsWith("TRACE [Wire] ExtensionsFormatTheirLines") && l.EndsWith("started"));
            Assert.Contains("WARNING [Wire] Validation Exception: 7 : Name is empty", _lines.Written);
        }

        private class Lines : TraceListener
        {
            public readonly List<string> Written = new List<string>();

            public override void Write(string message) => WriteLine(message);

            public override void WriteLine(string message)
            {
                // Written is locked because Trace.Listeners is shared, so trace calls from several
                // threads can reach it.
                lock (Written) Written.Add(message);
            }
        }
    }
}
