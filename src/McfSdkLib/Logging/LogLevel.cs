/*
 * Log severities ordered from Debug (0) to Error (3).
 */
using System.Runtime.CompilerServices;

namespace McfSdkLib.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
