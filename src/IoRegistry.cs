using System;
using Microsoft.Win32;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// The service's values, all in one key under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class IoRegistry : IDisposable
    {
        public const string AgilentIOLibrariesKeyName = @"SOFTWARE\Agilent\AgilentIOLibraries";

        private RegistryKey key;

        public IoRegistry()
        {
            key = Registry.LocalMachine.CreateSubKey(AgilentIOLibrariesKeyName);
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

        public void Dispose()
        {
            key.Close();
        }
    }
}
