using System;
using System.Runtime.CompilerServices;
using CommonLoggerSDK.Core;

namespace McfSdkLib.Logging
{
    internal static partial class Logger
    {
        /// <summary>Whether this SDK was built in the Debug configuration</summary>
        internal static bool IsDebugBuild
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        internal static void LogDebug(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write(message, LogLevel.Debug, filePath, callMember, lineNumber);
        }

        internal static void LogInfo(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write(message, LogLevel.Info, filePath, callMember, lineNumber);
        }

        internal static void LogWarn(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write(message, LogLevel.Warn, filePath, callMember, lineNumber);
        }

        internal static void LogError(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write(message, LogLevel.Error, filePath, callMember, lineNumber);
        }

        // Writes through the common logger; lines logged before Initialize or after FinalizeLogger are dropped
        private static void Write(string message, LogLevel logLevel, string filePath, string callMember, int lineNumber)
        {
            ICommonLogger logger = CommonLogger;
            if (!isInitialized || logger == null)
            {
                return;
            }

            Action<string> log = logLevel switch
            {
                LogLevel.Debug => logger.Debug,
                LogLevel.Info => logger.Info,
                LogLevel.Warn => logger.Warn,
                _ => logger.Error
            };

            Log(message, log, logLevel, filePath, callMember, lineNumber);
        }
    }
}
