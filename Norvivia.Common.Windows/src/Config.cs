/*
 * Reads and writes appSettings entries and reads connection strings through System.Configuration.
 * Every public method obtains its Configuration from GetConfiguration, which returns either a
 * cached default or a configuration opened separately for a named file. The default is resolved
 * once: the web root configuration when an HTTP request with a physical path is current, otherwise
 * the running executable's configuration. Set saves to disk before refreshing the section.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Configuration;

namespace Norvivia.Common {
    class Config :IConfigProvider {
        /// <summary>
        /// Cached default, filled on first use of Configmgr and reused afterwards.
        /// </summary>
        private Configuration _configmgr;

        public void Set(string key, string value, String dllFileName=null) {
            Configuration configuration = GetConfiguration(dllFileName);
            
            //Here I want to Set Value 
            if (configuration.AppSettings.Settings[key] == null)
            {
                configuration.AppSettings.Settings.Add(key, value);
            }
            else
            {
                configuration.AppSettings.Settings[key].Value = value;
            }

            //Save configuration
            configuration.Save();
            // Makes later ConfigurationManager.AppSettings reads reload the saved values instead
            // of a cached section.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }
        public string Get(string key, string defaultValue="", String dllFileName = null) {
            KeyValueConfigurationElement setting = GetConfiguration(dllFileName).AppSettings.Settings[key];
            // A stored empty value is treated like a missing key.
            if (setting == null || string.IsNullOrEmpty(setting.Value)) {
                return defaultValue;
            }
            return setting.Value;
        }
        public string GetConnectString(string key, string defaultValue = "", String dllFileName = null) {
            ConnectionStringSettings setting = GetConfiguration(dllFileName).ConnectionStrings.ConnectionStrings[key];
            if (setting == null) {
                return defaultValue;
            }
            String connStr = setting.ConnectionString;
            if (connStr == null||string.IsNullOrEmpty(connStr)) {
                return defaultValue;
            }
            return connStr;
        }

        private Configuration GetConfiguration(String dllFileName=null) {
            if (!String.IsNullOrEmpty(dllFileName)) {
                // A name matching the cached file reuses it; any other name is opened anew on each
                // call.
                if (!Configmgr.FilePath.Equals(dllFileName + ".config")) {
                    return System.Configuration.ConfigurationManager.OpenExeConfiguration(dllFileName);
                }
            }
            return Configmgr;
        }

        private Configuration Configmgr{
            get {
                if (_configmgr != null) {
                    return _configmgr;
                }

                //Get current config manager
                if (System.Web.HttpContext.Current != null&&(!System.Web.HttpContext.Current.Request.PhysicalPath.Equals(string.Empty))) {
                    _configmgr = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                } else {
                    _configmgr = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }
               
                return _configmgr;
            }
        }

    }
}
