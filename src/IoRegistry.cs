using System;
using System.Threading;
using Microsoft.Win32;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// The service's values, all in one key under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class IoRegistry : IDisposable
    {
        public const string AgilentIOLibrariesKeyName = @"SOFTWARE\Agilent\AgilentIOLibraries";

        /// <summary>
        /// Mono forgets a key that one thread has open when another thread closes the same key, and
        /// then reads defaults: the service's threads open it one at a time.
        /// </summary>
        private static readonly object oneAtATime = new object();

        private RegistryKey key;

        public IoRegistry()
        {
            Monitor.Enter(oneAtATime);
            try
            {
                key = Registry.LocalMachine.CreateSubKey(AgilentIOLibrariesKeyName);
            }
            catch
            {
                Monitor.Exit(oneAtATime);
                throw;
            }
        }

        public static string IolsInstallDir
        {
            get { return GetStringValue("IolsInstallDir"); }
        }

        public static string IOLSVersionString
        {
            get { return GetStringValue("IOLSVersionString"); }
        }

        /// <summary>
        /// True when the value is a nonzero number.
        /// </summary>
        public static bool AutoStartIOServer
        {
            get
            {
                using (IoRegistry ioRegistry = new IoRegistry())
                {
                    return ioRegistry.GetValue("AutoStartIOServer", 0) != 0;
                }
            }
        }

        private static string GetStringValue(string name)
        {
            using (IoRegistry ioRegistry = new IoRegistry())
            {
                return Convert.ToString(ioRegistry.key.GetValue(name, string.Empty));
            }
        }

        /// <summary>
        /// Returns defaultValue when the value is missing.
        /// </summary>
        public int GetValue(string name, int defaultValue)
        {
            return Convert.ToInt32(key.GetValue(name, defaultValue));
        }

        public void SetValue(string name, int value)
        {
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        public void SetValue(string name, string value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Flushes first: Mono's Close leaves changes unsaved for seconds, so the next open would read
        /// the old values.
        /// </summary>
        public void Dispose()
        {
            try
            {
                key.Flush();
                key.Close();
            }
            finally
            {
                Monitor.Exit(oneAtATime);
            }
        }
    }
}
