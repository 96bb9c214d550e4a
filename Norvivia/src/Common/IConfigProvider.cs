/*
 * Contract for storing and reading string values by key, with caller-supplied defaults for reads
 * and an optional dll file name argument.
 */
using Norvivia.Common.Internal;

namespace Norvivia.Common
{
    public interface IConfigProvider
    {
        void Set(string key, string value, string dllFileName = null);
        string Get(string key, string defaultValue = "", string dllFileName = null);
        string GetConnectString(string key, string defaultValue = "", string dllFileName = null);
    }
}
