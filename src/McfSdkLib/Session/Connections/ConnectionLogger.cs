/*
 * Wraps the static Logger so every line logged for one connection starts with the peer's masked
 * device id in brackets, for example "[id] text". Each method passes on the caller's file, member
 * and line, which the compiler fills in at the call site, so log entries point to the caller
 * rather than to this wrapper. The device id is read from the context at every call.
 */
using System;
using System.Runtime.CompilerServices;
using McfSdkLib.Logging;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// Logger of one connection: every line names the peer device.
    /// </summary>
    internal class ConnectionLogger
    {
        private readonly ConnectionContext context;

        internal ConnectionLogger(ConnectionContext context)
        {
            this.context = context;
        }

        private string Format(string message) => $"[{context.Device.MaskedDeviceId}] {message}";

        internal void LogDebug(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
            => Logger.LogDebug(Format(message), filePath, callMember, lineNumber);

        internal void LogInfo(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
            => Logger.LogInfo(Format(message), filePath, callMember, lineNumber);

        internal void LogWarn(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
            => Logger.LogWarn(Format(message), filePath, callMember, lineNumber);

        internal void LogError(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
            => Logger.LogError(Format(message), filePath, callMember, lineNumber);

        /// <summary>
        /// The exception is passed on unchanged, so exception entries do not get the device id
        /// prefix.
        /// </summary>
        internal void LogException(Exception exception, [CallerFilePath] string filePath = "", [CallerMemberName] string callMember = "", [CallerLineNumber] int lineNumber = 0)
            => Logger.LogException(exception, filePath, callMember, lineNumber);
    }
}
