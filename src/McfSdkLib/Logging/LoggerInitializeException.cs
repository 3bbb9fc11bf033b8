/*
 * Exception raised when logger setup fails, carrying a custom message, the inner exception and the
 * calling member's name.
 */
using System;
using System.Runtime.CompilerServices;

namespace McfSdkLib.Logging
{
    internal class LoggerInitializeException : Exception
    {
        private readonly Exception exception;
        private readonly string callMember;
        private readonly string customMessage;

        /// <summary>
        /// CallerMemberName fills in the name of the member that constructs this, unless a caller
        /// passes one explicitly.
        /// </summary>
        internal LoggerInitializeException(string customMessage, Exception exception, [CallerMemberName] string callMember = "")
        {
            this.exception = exception;
            this.callMember = callMember;
            this.customMessage = customMessage;
        }

        /// <summary>
        /// The report has three parts: local time, the calling member, then the custom message and
        /// the inner exception text.
        /// </summary>
        public override string ToString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" +
                "An Error ocurred during Logger Initialization in " + callMember + "()" + "\n" +
                string.Format("{0}\nException:\n{1}", customMessage, exception);
        }
    }
}
