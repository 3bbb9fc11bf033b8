// Stand-in for the 32feet.NET Bluetooth library (InTheHand.Net.Bluetooth): the local Bluetooth radio, a device, whose state the environment variable MCF_BLUETOOTH_RADIO gives.
using System;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable
    }

    /// <summary>
    /// The local Bluetooth radio. MCF_BLUETOOTH_RADIO (read at each access of <see cref="Default"/>) says what there is:
    /// unset, "PowerOn" or "Connectable": a radio that is on; "Discoverable": on and discoverable;
    /// "PowerOff": a radio that is off; "none": no radio (<see cref="Default"/> is null).
    /// </summary>
    public sealed class BluetoothRadio : IDisposable
    {
        public const string SettingName = "MCF_BLUETOOTH_RADIO";

        private readonly RadioMode mode;
        private bool disposed;

        private BluetoothRadio(RadioMode mode)
        {
            this.mode = mode;
        }

        public static BluetoothRadio Default
        {
            get
            {
                string setting = (Environment.GetEnvironmentVariable(SettingName) ?? string.Empty).Trim();
                if (setting.Length == 0 || setting.Equals("PowerOn", StringComparison.OrdinalIgnoreCase) || setting.Equals("On", StringComparison.OrdinalIgnoreCase))
                {
                    return new BluetoothRadio(RadioMode.Connectable);
                }

                if (setting.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (setting.Equals("Off", StringComparison.OrdinalIgnoreCase))
                {
                    return new BluetoothRadio(RadioMode.PowerOff);
                }

                return Enum.TryParse(setting, true, out RadioMode mode) && Enum.IsDefined(typeof(RadioMode), mode)
                    ? new BluetoothRadio(mode)
                    : throw new InvalidOperationException($"{SettingName}={setting}: expected PowerOn, PowerOff, Connectable, Discoverable or none.");
            }
        }

        public RadioMode Mode
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(BluetoothRadio));
                }

                return mode;
            }
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
