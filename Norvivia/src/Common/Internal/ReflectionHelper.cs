/*
 * Finds the first type in matching DLLs that is assignable to T and returns a new instance of it,
 * or null. It searches candidate directories: the directory of the assembly holding
 * Logging.Logger, the executing assembly's directory, and any existing subdirectories listed in
 * the probing privatePath of the application configuration file. Any failure during the search
 * yields null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Norvivia.Common.Internal
{
    internal static class ReflectionHelper
    {
        public static T LoadTypeFromAssembly<T>(string assemblyNamePattern,
            out List<DirectoryInfo> possibleDirs) where T : class
        {
            possibleDirs = new List<DirectoryInfo>();
            try
            {
                var frameworkAssemblyDir = new FileInfo(typeof(Logging.Logger).Assembly.Location).Directory;
                possibleDirs.Add(frameworkAssemblyDir);

                var currentAssemblyDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
                possibleDirs.Add(currentAssemblyDir);

                if (currentAssemblyDir != null)
                {
                    var configuredProbingPath = GetProbingPath();
                    if (!string.IsNullOrEmpty(configuredProbingPath))
                    {
                        var dirNames = configuredProbingPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // Each semicolon-separated entry is resolved against the executing
                        // assembly's directory; for example "bin;plugins" gives two candidates,
                        // and each is kept only if it exists.
                        foreach (var dir in dirNames.Select(dirName => new DirectoryInfo(Path.Combine(currentAssemblyDir.FullName, dirName))))
                        {
                            if (dir.Exists)
                            {
                                possibleDirs.Add(dir);
                            }
                        }
                    }
                }
                // The search is abandoned only when the framework assembly location has no parent
                // directory.
                if (frameworkAssemblyDir == null) return default(T);
                // Duplicate directories are dropped, and the rest are scanned in insertion order.
                // DLLs that fail to load are skipped, and the first assignable type is built with
                // its parameterless constructor. An exception from GetTypes or from construction
                // lands in the catch and gives null.
                return
                    (from d in
                         possibleDirs.Distinct()
                     from dll in d.GetFiles(assemblyNamePattern)
                     let inUseAssembly = LoadAssembly(dll)
                     where inUseAssembly != null
                     from type in inUseAssembly.GetTypes()
                     where ((typeof(T)).IsAssignableFrom(type))
                     select Activator.CreateInstance(type) as T).FirstOrDefault();
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        private static string GetProbingPath()
        {
            // With no configuration file there is no probing path, so only the two assembly
            // directories are searched.
            var configPath = AppDomain.CurrentDomain?.SetupInformation?.ConfigurationFile;
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return null;
            var configFile = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities referenced by the
            // config file.
            configFile.XmlResolver = null;
            configFile.Load(configPath);
            // The name() tests match elements by qualified name, so no namespace manager is needed
            // for the namespaced assemblyBinding element.
            const string config = "/*[name()='configuration']/*[name()='runtime']/*[name()='assemblyBinding']/*[name()='probing']/@privatePath";
            return (configFile.SelectSingleNode(config) as XmlAttribute)?.Value;
        }

        /// <summary>
        /// Load failures are swallowed so that one unreadable DLL does not end the whole scan.
        /// </summary>
        private static Assembly LoadAssembly(FileInfo dll)
        {
            try
            {
                return Assembly.LoadFile(dll.FullName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
