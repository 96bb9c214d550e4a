/*
 * Hands out loggers by constructing a new Logger for each requested name.
 */
using Norvivia.Logging;

namespace Norvivia.Common.Windows.Logging
{
    public class LogFactory : ILoggerFactory
    {
        public ILogger CreateLogger(string name)
        {
            return new Logger(name);
        }
    }
}
