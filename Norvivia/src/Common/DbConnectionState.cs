/*
 * Two connection states for a database, closed or opened.
 */
namespace Norvivia.Common
{
    public enum DbConnectionState
    {
        Closed = 0,
        Opened = 1
    }
}
