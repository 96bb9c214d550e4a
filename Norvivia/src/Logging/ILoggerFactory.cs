/*
 * Creates ILogger instances, each identified by a name.
 */
namespace Norvivia.Logging
{
    public interface ILoggerFactory
    {
        ILogger CreateLogger(string name);
    }
}
