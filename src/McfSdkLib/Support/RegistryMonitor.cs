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
    /// </summary>
    internal class RegistryMonitor : IDisposable
    {
        internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(1);

        private readonly RegistryKey key;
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
            this.key = key;
            this.pollInterval = pollInterval;
        }

        internal bool IsMonitoring => timer != null;

        internal void Start()
        {
            lock (lockObj)
            {
                if (key == null || timer != null)
                {
                    return;
                }

                try
                {
                    lastValues = ReadValues();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return;
                }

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
            if (!Monitor.TryEnter(lockObj))
            {
                return;
            }

            bool changed;
            Exception error = null;
            try
            {
                if (timer == null)
                {
                    return;
                }

                Dictionary<string, string> values = ReadValues();
                changed = values.Count != lastValues.Count
                    || values.Any(value => !lastValues.TryGetValue(value.Key, out string last) || last != value.Value);
                lastValues = values;
            }
            catch (Exception ex)
            {
                changed = false;
                error = ex;
                timer?.Dispose();
                timer = null;
            }
            finally
            {
                Monitor.Exit(lockObj);
            }

            if (error != null)
            {
                Logger.LogWarn($"Registry monitor of {key.Name} stopped: {error.Message}");
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(error));
            }
            else if (changed)
            {
                RegistryChanged?.Invoke(this, new RegisterChangedEvent(key));
            }
        }

        private Dictionary<string, string> ReadValues()
        {
            return key.GetValueNames().ToDictionary(name => name, name => Format(key.GetValue(name)));
        }

        private static string Format(object value)
        {
            return value is IEnumerable<byte> bytes ? BitConverter.ToString(bytes.ToArray())
                : value is string[] strings ? string.Join("\n", strings)
                : $"{value?.GetType().Name}:{value}";
        }
    }
}
