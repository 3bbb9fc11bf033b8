/*
 * Reports the core's status and version; two shared instances describe the down and not-installed
 * states with an empty version, and internal setters leave outside code read-only access.
 */
namespace McfSdkLib.Models
{
    using McfSdkLib.Models.Enums;

    public class MCFInfo
    {
        /// <summary>
        /// Each call returns this same instance, so only library code, through the internal
        /// setters, could change what every caller sees.
        /// </summary>
        internal static MCFInfo CoreDown { get; } = new MCFInfo
        {
            Version = string.Empty,
            Status = McfCoreStatus.Down
        };

        internal static MCFInfo NotInstalled { get; } = new MCFInfo
        {
            Version = string.Empty,
            Status = McfCoreStatus.NotInstalled
        };

        private McfCoreStatus status;
        private string version;

        public McfCoreStatus Status
        {
            get => status;

            internal set
            {
                status = value;
            }
        }

        public string Version
        {
            get => version;

            internal set
            {
                version = value;
            }
        }

        public MCFInfo()
        {
        }
    }
}
