using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using McfSdkLib.Core;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Logging
{
    /// <summary>
    /// The static members are shared, so each new instance overwrites the app id, package and data
    /// folder for every reader.
    /// </summary>
    internal class LoggerConfiguration
    {
        internal const string ConfigFileName = "common-logger.json";

        public LoggerConfiguration(AppId appId, string packageName, string appData)
        {
            AppId = appId;
            PackageName = packageName;
            UserAppData = appData;
            ConfigurationFile = new CommonLoggerConfigurationFile(GetApplicationName());
        }

        internal static AppId AppId { get; set; }

        internal static string PackageName { get; set; }

        internal static string UserAppData { get; set; }

        /// <summary>
        /// For example, AppData\Packages\&lt;PackageName&gt;\LocalState.
        /// </summary>
        internal static string ConfigFilePath => Path.Combine(UserAppData, "Packages", PackageName, "LocalState");

        internal static string ConfigFileFullPath => Path.Combine(ConfigFilePath, ConfigFileName);

        internal CommonLoggerConfigurationFile ConfigurationFile { get; set; }

        private string GetApplicationName()
        {
            var sdkVersion = GetSdkVersion();
            // If the version cannot be read, the name is just "MCFSDK".
            string applicationName = string.IsNullOrEmpty(sdkVersion) ? "MCFSDK" : "MCFSDK " + sdkVersion;

            if (string.IsNullOrEmpty(PackageName) || PackageName == CoreProperties.PackageName)
            {
                return applicationName;
            }

            // Takes the text between the first '.' and the first '_', e.g. "Vendor.Tool_x1" gives
            // "Tool". If no '_' follows a '.', the length goes negative and Substring throws.
            var beginIndex = PackageName.IndexOf('.') + 1;
            var length = PackageName.IndexOf('_') - beginIndex;
            return applicationName + " " + PackageName.Substring(beginIndex, length);
        }

        /// <summary>
        /// Any failure to read the version yields an empty string.
        /// </summary>
        private static string GetSdkVersion()
        {
            string result = string.Empty;
            try
            {
                result = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return result;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// creates json file.
        /// </summary>
        internal void InstantiateJsonFile()
        {
            // Stale files are deleted first so that the check below sees the file missing and
            // rewrites it with the current application name.
            DeleteObsoleteJsonFilesAtOutputFolder();
            if (NeedToCreateConfigurationFileAtOutputFolder())
            {
                var writeOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                string jsonString = JsonSerializer.Serialize(ConfigurationFile, writeOptions);
                File.WriteAllText(ConfigFileFullPath, jsonString);
            }
        }

        private bool NeedToCreateConfigurationFileAtOutputFolder()
        {
            // An existing file with a matching application name is left as is.
            return Directory.GetFiles(ConfigFilePath, ConfigFileName).Count() == 0;
        }

        private void DeleteObsoleteJsonFilesAtOutputFolder()
        {
            var filesJson = Directory.GetFiles(ConfigFilePath, "*.json").Union(
                Directory.GetFiles(ConfigFilePath, "*.logger"));

            if (filesJson == null || filesJson.Count() == 0)
            {
                return;
            }

            foreach (var file in filesJson)
            {
                if (NeedToDeleteConfigFile(file))
                {
                    File.Delete(file);
                }
            }
        }

        private bool NeedToDeleteConfigFile(string configFile)
        {
            // The legacy .logger file is always removed.
            if (string.Equals(
                    Path.GetFileName(configFile),
                    "common-logger.logger"))
            {
                return true;
            }

            // Any other .json file in the folder is kept.
            if (!string.Equals(Path.GetFileName(configFile), ConfigFileName))
            {
                return false;
            }

            if (IsDifferentVersionFromCurrent(configFile))
            {
                return true;
            }

            return false;
        }

        private bool IsDifferentVersionFromCurrent(string configFile)
        {
            // The application name embeds the SDK version and a package segment, so a change to
            // either one replaces the file.
            var previousConfiguration = JsonSerializer.Deserialize<CommonLoggerConfigurationFile>(File.ReadAllText(configFile));
            return !string.Equals(previousConfiguration.ApplicationName, ConfigurationFile.ApplicationName);
        }
    }
}
