using System;
using System.Linq;
using System.Net;

namespace McfSdkLib.Support
{
    /// <summary>
    /// Masks identifying strings (device ids, MACs, model names, IP addresses) before they are logged:
    /// enough stays visible to tell two devices apart in a log, not enough to identify them.
    /// </summary>
    internal static class StringMasker
    {
        private const char MaskChar = '*';

        /// <summary>"1234567890" becomes "******7890"</summary>
        internal static string MaskDeviceId(string deviceId)
        {
            return Mask(deviceId, 0, 4);
        }

        /// <summary>"SM-G991B" becomes "SM-G****"</summary>
        internal static string MaskModelName(string modelName)
        {
            return Mask(modelName, (modelName?.Length ?? 0) / 2, 0);
        }

        /// <summary>"AA:BB:CC:DD:EE:FF" becomes "**:**:**:**:EE:FF"</summary>
        internal static string MaskMacAddress(string macAddress)
        {
            return MaskGroups(macAddress, macAddress?.IndexOf('-') >= 0 ? '-' : ':', false, 2, "**");
        }

        /// <summary>"192.168.1.20" becomes "192.168.*.*"; an IPv6 address keeps its first two groups</summary>
        internal static string MaskIpAddress(string ipAddress)
        {
            return MaskGroups(ipAddress, ipAddress?.IndexOf(':') >= 0 ? ':' : '.', true, 2, "*");
        }

        /// <summary>"192.168.1.20:5000" becomes "192.168.*.*:5000"</summary>
        internal static string MaskIpAddress(this IPEndPoint endPoint)
        {
            return endPoint == null ? string.Empty : $"{MaskIpAddress(endPoint.Address?.ToString())}:{endPoint.Port}";
        }

        private static string MaskGroups(string value, char separator, bool keepFirst, int keepCount, string maskedGroup)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string[] groups = value.Split(separator);
            if (groups.Length <= keepCount)
            {
                return Mask(value, 0, Math.Min(4, value.Length / 2));
            }

            int firstKept = keepFirst ? 0 : groups.Length - keepCount;
            return string.Join(separator.ToString(), groups.Select((group, i) =>
                i >= firstKept && i < firstKept + keepCount ? group : maskedGroup));
        }

        private static string Mask(string value, int keepStart, int keepEnd)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (keepStart + keepEnd >= value.Length)
            {
                keepStart = 0;
                keepEnd = value.Length / 2;
            }

            return value.Substring(0, keepStart)
                + new string(MaskChar, value.Length - keepStart - keepEnd)
                + value.Substring(value.Length - keepEnd);
        }
    }
}
