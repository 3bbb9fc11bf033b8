/*
 * Describes a peer or local device: its id, Bluetooth MAC, name, type, model, error code, frame
 * version and app payload. Identity rests on DeviceId alone, because Equals and GetHashCode both
 * look only at it, so two instances with the same id match in sets and dictionaries whatever their
 * other fields hold. Factory methods build the local PC entry from a MAC address, error-only
 * placeholders, and test instances. Both string forms pass id, model and MAC through the
 * StringMasker helpers instead of printing them raw.
 */
namespace McfSdkLib.Models
{
    using McfSdkLib.Models.Enums;
    using McfSdkLib.Support;
    using System;
    using System.Text;

    public class Device
    {
        internal Device()
        {
        }

        public string DeviceId
        {
            get;
            internal set;
        }

        public string BtMac
        {
            get;
            internal set;
        }

        public string DisplayName
        {
            get;
            internal set;
        }

        public DeviceType DeviceType
        {
            get;
            internal set;
        }

        public string ModelName
        {
            get;
            internal set;
        }

        public string ModelCode
        {
            get;
            internal set;
        }

        public int Error
        {
            get;
            internal set;
        }

        public int FrameVersionValue
        {
            get;
            internal set;
        }

        public byte[] AppData
        {
            get;
            internal set;
        }

        /// <summary>
        /// Masked variants feed ToString and ToLongString below; the masking itself is done by
        /// StringMasker.
        /// </summary>
        internal string MaskedDeviceId => StringMasker.MaskDeviceId(this.DeviceId);
        internal string MaskedModelName => StringMasker.MaskModelName(this.ModelName);
        internal string MaskedBtMac => StringMasker.MaskMacAddress(this.BtMac);

        public override string ToString()
        {
            return MaskedDeviceId + " (" + MaskedBtMac + ")";
        }

        //------------------------------------------------------------------------------

        public override bool Equals(object obj)
        {
            // A non-Device argument or one with a null id is never equal, so id-less instances
            // such as those from WithError compare unequal to everything, themselves included.
            Device device = obj as Device;

            if (device == null || device.DeviceId == null)
            {
                return false;
            }

            // A null local id with a non-null argument id also gives false, since
            // string.Equals(null) returns false.
            return device.DeviceId.Equals(DeviceId);
        }

        public override int GetHashCode()
        {
            // The product of the two constants is fixed, so the hash varies only with DeviceId's
            // hash, and a null id gives just that fixed value; this keeps the Equals contract,
            // which also uses only DeviceId.
            const int offset = unchecked((int)2166136261);
            const int prime = 16777619;

            return unchecked(offset * prime) ^ (DeviceId != null ? DeviceId.GetHashCode() : 0);
        }

        //------------------------------------------------------------------------------

        internal static Device FromMyDevice(MacAddress bluetoothMacAddress)
        {
            // Builds the local PC entry. The id comes from ToDeviceId on the MAC and is empty when
            // the MAC is invalid, the name comes from the machine name, and BtMac stays null.
            return new Device()
            {
                DeviceId = bluetoothMacAddress.ToDeviceId(),
                DeviceType = DeviceType.Pc,
                DisplayName = GetMyMachineName(),
                Error = (int)ErrorCode.Success
            };
        }

        //------------------------------------------------------------------------------

        internal static Device WithError(ErrorCode error)
        {
            // Only Error is set and every other field keeps its default, so callers must check
            // Error before they read the rest.
            return new Device()
            {
                Error = (int)error
            };
        }

        //------------------------------------------------------------------------------

        internal static Device GetTestDevice(int i)
        {
            // Uses the number's text as both id and MAC; for example, 7 gives DeviceId "7" and
            // BtMac "7".
            return new Device()
            {
                DeviceId = i.ToString(),
                BtMac = i.ToString(),
            };
        }

        //------------------------------------------------------------------------------

        public static Device GetTestDevice(
            string deviceId = "",
            string btMac = "",
            string displayName = "",
            DeviceType deviceType = DeviceType.Unknown,
            string modelName = "",
            string modelCode = "",
            int error = 0,
            int frameVersionValue = 0,
            byte[] appData = null)
        {
            // Lets tests set every field; the defaults give empty strings, Unknown type, error 0
            // and null app data.
            return new Device()
            {
                DeviceId = deviceId,
                BtMac = btMac,
                DisplayName = displayName,
                DeviceType = deviceType,
                ModelName = modelName,
                ModelCode = modelCode,
                Error = error,
                FrameVersionValue = frameVersionValue,
                AppData = appData
            };
        }

        //------------------------------------------------------------------------------

        internal string ToLongString()
        {
            // One-line summary with masked model, id and MAC; DisplayName, ModelCode, Error and
            // AppData are left out.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append($"Device -> ");
            stringBuilder.Append($"Type: {DeviceType}, ");
            stringBuilder.Append($"Model: {MaskedModelName}, ");
            stringBuilder.Append($"DeviceId: {MaskedDeviceId}, ");
            stringBuilder.Append($"BtMac: {MaskedBtMac}, ");
            stringBuilder.Append($"Frame version: {FrameVersionValue}. ");
            return stringBuilder.ToString();
        }

        //------------------------------------------------------------------------------

        private static string GetMyMachineName()
        {
            // Any failure while reading the machine name is swallowed and the empty string is
            // returned, so FromMyDevice still produces a device.
            string machineName = string.Empty;
            try
            {
                machineName = Environment.MachineName.ToString();
            }
            catch (Exception) { }
            return machineName;
        }
    }
}
