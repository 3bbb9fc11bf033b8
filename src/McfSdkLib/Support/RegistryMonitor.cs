using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using McfSdkLib.Logging;
using Microsoft.Win32;

namespace McfSdkLib.Support
{
    /// <summary>
    /// Watches the values of a registry key by polling them: raises <see cref="RegistryChanged"/> when a value
    /// is added, removed or changed, and <see cref="ErrorOccurred"/> (then stops) when the key can no longer be read.
    /// A monitor of a null key (the key does not exist) stays idle.
    /// The monitor owns the key it is given: it closes it and opens the key afresh by its name at each poll,
    /// because Mono's registry caches the values of a key while any handle to it is open, which would hide
    /// the changes other processes make. The event's key is such a fresh handle, open while the handlers run.
    /// </summary>
    internal class RegistryMonitor : IDisposable
    {
        internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(1);

        private readonly string keyName;
        private readonly TimeSpan pollInterval;
        private readonly object lockObj = new object();
        private Timer timer;
        private Dictionary<string, string> lastValues;

        internal event EventHandler<RegisterChangedEvent> RegistryChanged;
        internal event ErrorEventHandler ErrorOccurred;

        internal RegistryMonitor(RegistryKey key) : this(key, DefaultPollInterval)
        {
        }

        internal RegistryMonitor(RegistryKey key, TimeSpan pollInterval)
        {
            this.pollInterval = pollInterval;
            // Only the name is kept. A null key leaves the name null, which makes Start a no-op.
            keyName = key?.Name;
            key?.Close();
        }

        internal bool IsMonitoring => timer != null;

        internal void Start()
        {
            lock (lockObj)
            {
                if (keyName == null || timer != null)
                {
                    return;
                }

                try
                {
                    using RegistryKey key = OpenKey();
                    // This baseline read means the first event reports a change made after Start.
                    // If the key cannot be read, the error is logged and the monitor stays stopped
                    // without raising ErrorOccurred.
                    lastValues = ReadValues(key);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return;
                }

                // The first poll comes after one interval.
                timer = new Timer(Poll, null, pollInterval, pollInterval);
            }
        }

        internal void Stop()
        {
            lock (lockObj)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            // A poll that finds the lock held skips its tick, so slow reads never stack up
            // callbacks.
            if (!Monitor.TryEnter(lockObj))
            {
                return;
            }

            RegistryKey changedKey = null;
            RegistryKey key = null;
            Exception error = null;
            try
            {
                // A callback already queued when Stop ran does nothing.
                if (timer == null)
                {
                    return;
                }

                key = OpenKey();
                Dictionary<string, string> values = ReadValues(key);
                // Comparing the counts and looking up each name catches additions, removals and
                // changed values. A removal and an addition together keep the count but show up as
                // a missing name.
                bool changed = values.Count != lastValues.Count
                    || values.Any(value => !lastValues.TryGetValue(value.Key, out string last) || last != value.Value);
                lastValues = values;
                if (changed)
                {
                    // The key is left open for the handlers and closed by the using below.
                    changedKey = key;
                }
                else
                {
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                key?.Close();
                error = ex;
                // Any read failure ends monitoring; Start must be called again.
                timer?.Dispose();
                timer = null;
            }
            finally
            {
                Monitor.Exit(lockObj);
            }

            // Events are raised after the lock is released, so handlers can call Start or Stop.
            if (error != null)
            {
                Logger.LogWarn($"Registry monitor of {keyName} stopped: {error.Message}");
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(error));
            }
            else if (changedKey != null)
            {
                using (changedKey)
                {
                    RegistryChanged?.Invoke(this, new RegisterChangedEvent(changedKey));
                }
            }
        }

        private RegistryKey OpenKey()
        {
            // For HKEY_CURRENT_USER\Software\X, the hive is matched case-insensitively and the
            // rest is opened read-only. A bare or unknown hive throws NotSupportedException, and a
            // missing key throws IOException.
            int separator = keyName.IndexOf('\\');
            string hive = separator < 0 ? keyName : keyName.Substring(0, separator);
            RegistryKey root = hive.ToUpperInvariant() switch
            {
                "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                "HKEY_CURRENT_USER" => Registry.CurrentUser,
                "HKEY_USERS" => Registry.Users,
                "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
                "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
                _ => throw new NotSupportedException($"Cannot monitor {keyName}")
            };

            return separator < 0
                ? throw new NotSupportedException($"Cannot monitor a whole hive ({keyName})")
                : root.OpenSubKey(keyName.Substring(separator + 1)) ?? throw new IOException($"{keyName} no longer exists");
        }

        private static Dictionary<string, string> ReadValues(RegistryKey key)
        {
            return key.GetValueNames().ToDictionary(name => name, name => Format(key.GetValue(name)));
        }

        private static string Format(object value)
        {
            // Values are type-prefixed, so "String:1" and "Int32:1" differ. Byte arrays become hex
            // such as "01-A2", and multi-strings are joined with newlines.
            return value is IEnumerable<byte> bytes ? BitConverter.ToString(bytes.ToArray())
                : value is string[] strings ? string.Join("\n", strings)
                : $"{value?.GetType().Name}:{value}";
        }
    }
}
