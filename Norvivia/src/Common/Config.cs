using System.Collections.Generic;
using System.IO;

namespace Norvivia.Common
{
    /// <summary>
    /// System class for static configuration file operations
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Loaded once by the static constructor. Every member only forwards to this provider.
        /// </summary>
        private static readonly IConfigProvider _currentConfig;

        /// <summary>
        /// If no provider assembly is found, this throws, and every later use of Config fails with
        /// a type initialization error.
        /// </summary>
        static Config()
        {
            List<DirectoryInfo> dirs;
            // Uses the same assembly pattern as the logging provider, so one set of dlls can
            // supply both.
            _currentConfig = Internal.ReflectionHelper.LoadTypeFromAssembly<IConfigProvider>("Norvivia.Common.*.dll", out dirs)
                ?? throw new FileLoadException($"Could not found implementation of config provider. " +
                    $"Are you missing dll for specific OS? DIRS: {string.Join(", ", dirs)}");
        }

        /// <summary>
        /// Sets value in config
        /// </summary>
        /// <param name="key">Application setting key</param>
        /// <param name="value">Application setting value</param>
        /// <param name="dllFileName">Dll file name or null if current</param>
        public static void Set(string key, string value, string dllFileName = null) => _currentConfig.Set(key, value, dllFileName);

        /// <summary>
        /// Gets value from config
        /// </summary>
        /// <param name="key">Application setting key</param>
        /// <param name="defaultValue">Default value if key not exists</param>
        /// <param name="dllFileName">Dll file name or null if current</param>
        /// <returns>Setting value</returns>
        public static string Get(string key, string defaultValue = "", string dllFileName = null) => _currentConfig.Get(key, defaultValue, dllFileName);

        /// <summary>
        /// Gets connection string from config 
        /// </summary>
        /// <param name="key">Connection string name</param>
        /// <param name="defaultValue">Default value if key not exists</param>
        /// <param name="dllFileName">Dll file name or null if current</param>
        public static string GetConnectString(string key, string defaultValue = "", string dllFileName = null)
            => _currentConfig.GetConnectString(key, defaultValue, dllFileName);
    }
}
