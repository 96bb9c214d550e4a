using System;
using System.IO;
using System.Reflection;

namespace Norvivia.Common
{
    /// <summary>
    /// Resources helper
    /// </summary>
    public static class ResourceHelper
    {
        /// <summary>
        /// Gets text from binary resource
        /// </summary>
        /// <param name="resourceName">resourceName - Resource file name without extension</param>
        public static string GetTextFromResource(string resourceName)
        {
            // Looks the resource up in the assembly that called this method, not in this library.
            // The name must be the full manifest resource name, and a missing resource becomes
            // InvalidOperationException.
            using (var str = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName))
            using (var strRead = new StreamReader(str ?? throw new InvalidOperationException($"Resource '{resourceName}' not found")))
                return strRead.ReadToEnd();
        }
    }
}
