/*
 * Wraps a MAC address string and converts it to an unsigned number, six raw bytes, or a numeric
 * device id in text form. Implicit conversions let plain strings and MacAddress values stand in
 * for each other, and FromBytes turns raw bytes into colon-separated hex text. A null or empty
 * string counts as invalid, and so does the Default value; ToDeviceId logs such values and returns
 * empty text instead of hashing them.
 */
using McfSdkLib.Logging;

namespace McfSdkLib.Models
{
    using System;
    using System.Globalization;
    using System.Net;
    using System.Text;

    internal class MacAddress
    {
        private readonly string _macAddress;

        internal static readonly MacAddress Default = "00:00:00:00:00:00";

        //------------------------------------------------------------------------------

        public static implicit operator string(MacAddress macAddress)
        {
            // Returns the stored text unchanged; converting a null MacAddress throws, because the
            // field is read directly.
            return macAddress._macAddress;
        }

        //------------------------------------------------------------------------------

        public static implicit operator MacAddress(string macAddress)
        {
            return new MacAddress(macAddress);
        }

        //------------------------------------------------------------------------------

        internal MacAddress(string macAddress)
        {
            _macAddress = macAddress;
        }

        //------------------------------------------------------------------------------

        internal static MacAddress FromBytes(byte[] bytes)
        {
            // BitConverter writes uppercase hex pairs joined by dashes, and swapping in colons
            // gives, for example, bytes 0xAB,0x01 as "AB:01".
            return BitConverter.ToString(bytes).Replace('-', ':');
        }

        //------------------------------------------------------------------------------

        internal ulong ToUlong()
        {
            // Strips surrounding whitespace and every colon, then parses the rest as hex; for
            // example, "01:02:03:04:05:06" becomes 0x010203040506, and malformed text makes
            // ulong.Parse throw.
            return ulong.Parse(_macAddress.Trim().Replace(":", ""), NumberStyles.HexNumber);
        }

        //------------------------------------------------------------------------------

        internal byte[] ToBytes()
        {
            // The 48-bit value sits in the low six bytes of a long. Converting to network order
            // and taking bytes 2 to 7 drops the two leading zero bytes, so 0x010203040506 yields
            // 01,02,03,04,05,06 on either byte order.
            byte[] byteResult = new byte[6];
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)ToUlong())), 2, byteResult, 0, 6);
            return byteResult;
        }

        //------------------------------------------------------------------------------

        internal string ToDeviceId()
        {
            // Invalid addresses are logged and mapped to empty text, so callers such as
            // Device.FromMyDevice get an empty id.
            if (!IsValid())
            {
                Logger.LogError($"Invalid BtMac {_macAddress}");
                return string.Empty;
            }

            // Apply String.hashCode() java method to get Id

            char[] val = _macAddress.Trim().ToLower().ToCharArray();
            // The hash runs over the trimmed, lowercased text, so "AB:..." and "ab:..." give the
            // same id.
            int hash = 0;
            for (int i = 0; i < val.Length; i++)
            {
                // For example, "ab" gives 31*97+98 = 3105; under default unchecked arithmetic long
                // inputs wrap, so the result can be negative.
                hash = (31 * hash + val[i]);
            }
            return hash.ToString();
        }

        //------------------------------------------------------------------------------

        internal bool IsValid()
        {
            // Compares against Default through the implicit string conversion, so only exact text
            // matches, and a padded zero address with surrounding spaces counts as valid.
            return !string.IsNullOrEmpty(_macAddress) &&
                _macAddress != MacAddress.Default;
        }
    }
}
