/*
 * Sets up and runs the SDK's ETW-backed logging. Initialize finds a local app data folder, builds
 * a LoggerConfiguration, writes its JSON file, and opens an EtwManagerW10Sdk on that file to fetch
 * the logger named "EtwLogger". The folder is taken from the current user's registry hive first,
 * then from the hives under HKEY_USERS, then from the environment. State lives in static fields,
 * and isInitialized gates both repeat initialization and finalization. Setup failures are wrapped
 * in LoggerInitializeException and written to a text file. Log calls build a prefixed line and
 * swallow their own errors.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonLoggerSDK;
using CommonLoggerSDK.Core;
using McfSdkLib.Core;
using McfSdkLib.Models.Enums;
using static McfSdkLib.Core.CoreProperties;

namespace McfSdkLib.Logging
{
    internal static partial class Logger
    {
        // Notes: The Logger class only supports single-thread. If multi-thread is needed, it must be added to use a locking method.

        private static LoggerConfiguration LoggerConfiguration;
        private static ILoggerManager CommonLoggerManager;
        private static ICommonLogger CommonLogger;
        /// <summary>
        /// Becomes true only after the manager and logger exist, so a failed setup leaves it false
        /// and a later Initialize call tries again.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// Runs setup at most once successfully. A LoggerInitializeException from any step is
        /// caught here and written to the error file under LogPath; other exception types propagate
        /// to the caller.
        /// </summary>
        internal static void Initialize(AppId appId, string packageName)
        {
            try
            {
                if (isInitialized == true)
                {
                    return;
                }

                // A null or empty packageName falls back to CoreProperties.PackageName before the
                // configuration is built.
                if (string.IsNullOrEmpty(packageName))
                {
                    packageName = CoreProperties.PackageName;
                }

                // Throws LoggerInitializeException when the lookup fails, which lands in the catch
                // below.
                string userAppData = GetAppDataPath();
                LoggerConfiguration = new LoggerConfiguration(appId, packageName, userAppData);

                InitializeLogger();
            }
            catch (LoggerInitializeException ex)
            {
                CreateErrorFile(LogPath, ex);
            }
        }

        /// <summary>
        /// Runs two phases with separate wrapper messages. The configuration file is written first
        /// because the manager is constructed with that file's full path.
        /// </summary>
        private static void InitializeLogger()
        {
            try
            {
                SetupConfigurationFile();
            }
            catch (Exception ex)
            {
                throw new LoggerInitializeException("Failed when setting up configuration file", ex);
            }

            try
            {
                CommonLoggerManager = new EtwManagerW10Sdk(LoggerConfiguration.ConfigFileFullPath);
                CommonLoggerManager.Initialize();

                CommonLogger = CommonLoggerManager.GetCommonLogger("EtwLogger");

                // Set before the startup lines below, so if one of them throws, the wrapper
                // exception is raised while the flag stays true.
                isInitialized = true;

                LogWarn($"Environment: {(IsDebugBuild ? "DEBUG" : "RELEASE")}");
                LogDebug($"Package Name: {LoggerConfiguration.PackageName}");
                LogDebug($"Appdata path: {LoggerConfiguration.UserAppData}");
                LogDebug($"Destination path for the configuration file: {LoggerConfiguration.ConfigFilePath}");
            }
            catch (Exception ex)
            {
                throw new LoggerInitializeException("Failed when setting up Common Logger", ex);
            }
        }

        /// <summary>
        /// Retries once with CoreProperties.PackageName when access is denied. A second failure, or
        /// any other exception, propagates to InitializeLogger's wrapper.
        /// </summary>
        private static void SetupConfigurationFile()
        {
            try
            {
                LoggerConfiguration.InstantiateJsonFile();
            }
            catch (UnauthorizedAccessException)
            {
                // Handle the case when the access is denied. Possible scenario of UnauthorizedAccessException can occur due to 
                // inconsistency between package name and MCF gateway
                LoggerConfiguration.PackageName = CoreProperties.PackageName;
                LoggerConfiguration.InstantiateJsonFile();
            }
        }

        /// <summary>
        /// Clears the flag and the configuration before calling Finish, so a second call returns at
        /// once. Failures are passed to LogException rather than thrown.
        /// </summary>
        internal static void FinalizeLogger()
        {
            try
            {
                if (!isInitialized)
                {
                    return;
                }

                LogWarn($"Finalizing Logger...");

                isInitialized = false;
                LoggerConfiguration = null;

                ((CommonLogger) as EtwLogger).Finish();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

        }

        /// <summary>
        /// Caller-info defaults capture the site that calls Log. The formatted line goes to the
        /// supplied delegate, and any exception from formatting or writing is discarded, so a log
        /// call never throws.
        /// </summary>
        private static void Log(string message, Action<string> log, LogLevel logLevel, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                string content = FormatMessage(message, logLevel, filePath, callMember, lineNumber);
                log(content);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// A null exception writes nothing. The caller's file, member and line are forwarded
        /// explicitly to LogError, so the entry points at LogException's caller, not at this
        /// method.
        /// </summary>
        internal static void LogException(Exception? exception, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (exception != null)
            {
                string content = FormatException(exception);
                LogError(content, filePath, callMember, lineNumber);
            }
        }

        private static string FormatMessage(string message, LogLevel logLevel, string filePath, string callMember, int lineNumber)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);

            return $"[{LoggerConfiguration.AppId}] " +
                $"[{Enum.GetName(typeof(LogLevel), logLevel).ToUpper()}] " +
                $"[{fileName}] " +
                $"[{callMember}:{lineNumber}] " +
                message;
        }

        private static string FormatException(Exception exception)
        {
            // Keeps only the low 16 bits of HResult, printed as eight hex digits: 0x80070005
            // becomes 0x00000005.
            int hResult = exception.HResult & 0xFFFF;

            return $"Exception type: {exception.GetType()}, " +
                $"HResult: 0x{hResult:X8}, " +
                $"Message: {exception.Message}, " +
                $"Stack trace: {exception.StackTrace}";
        }

        /// <summary>
        /// Tries the current user's Shell Folders value, then the first non-blank value found under
        /// HKEY_USERS, then LocalApplicationData. Any exception is rethrown as
        /// LoggerInitializeException.
        /// </summary>
        private static string GetAppDataPath()
        {
            try
            {
                // The logged-in user's own hive first: HKEY_USERS also holds the default and system profiles
                if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Local AppData", null) is string loggedInUserAppData
                    && !string.IsNullOrWhiteSpace(loggedInUserAppData))
                {
                    return loggedInUserAppData;
                }

                List<string> userAppDatas = GetAppDataPathsFromWindowsRegistry();

                if ((userAppDatas == null) || (userAppDatas.Count == 0))
                {
                    userAppDatas.Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                }

                // When several hives yield a path, the one first in HKEY_USERS enumeration order
                // wins.
                return userAppDatas.First();
            }
            catch (Exception ex)
            {
                throw new LoggerInitializeException("Error happend while getting app data path", ex);
            }
        }

        /// <summary>
        /// Each hive is read in its own try, so one unreadable hive does not stop the rest.
        /// Missing, blank or non-string values are left out of the result.
        /// </summary>
        private static List<string> GetAppDataPathsFromWindowsRegistry()
        {
            string[] subKeyNames = Registry.Users.GetSubKeyNames();
            List<string> userAppDatas = new List<string>();

            // Attempt to get the app data path of all users. If sufficient permissions are not granted, only obtain the app data path of currently logged in user.
            foreach (string subKey in subKeyNames)
            {
                try
                {
                    // The $SID$ placeholder is replaced by the hive's subkey name to form the full
                    // key path.
                    string registryReadPath = @"HKEY_USERS\$SID$\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders".Replace("$SID$", subKey);
                    string? userAppDataFromRegistry = Registry.GetValue(registryReadPath, "Local AppData", null) as string;

                    if (!string.IsNullOrWhiteSpace(userAppDataFromRegistry))
                    {
                        userAppDatas.Add(userAppDataFromRegistry);
                    }
                }
                catch
                {
                    /*
                     * Ignore any errors.
                     * We need to obtain the app data of the currently logged in user,
                     * but we are unable to access the registry of some users,
                     * in which Core uses to find the paths. This is a problem.
                     * It's good enough for us to just get the app data of the currently logged in user.
                     */
                }
            }

            return userAppDatas;
        }

        /// <summary>
        /// Writes the app ID, the package name, a blank line and the full exception text to a
        /// fixed-name file under path, replacing any earlier file. If writing fails, the error text
        /// goes to the console instead.
        /// </summary>
        private static void CreateErrorFile(string path, LoggerInitializeException e)
        {
            string filePath = Path.Combine(path, "[MCFSDK]CommonLoggerError.txt");

            try
            {
                StringBuilder sb = new();
                sb.AppendLine($"App ID: {LoggerConfiguration.AppId}");
                sb.AppendLine("Package name: " + LoggerConfiguration.PackageName);
                sb.AppendLine();
                sb.AppendLine(e.ToString());

                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
