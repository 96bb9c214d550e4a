/*
 * Logging contract with one method per severity from Trace to Fatal; Error optionally takes an
 * exception, Fatal always does.
 */
using System;

namespace Norvivia.Logging
{
    public interface ILogger
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void Fatal(string message, Exception exception);
    }
}
