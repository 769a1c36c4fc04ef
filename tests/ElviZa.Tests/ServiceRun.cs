using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agilent.TMFramework.Connectivity;
using Microsoft.Win32;
using Xunit;

// The service's named objects and registry values are machine-wide: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviZa.Tests
{
    /// <summary>
    /// One run of the service as mono-service and Windows would hold it: its own event log, named
    /// objects, install directory with the helper stand-ins, and working (system) directory; the
    /// registry values the service reads. The service's protected handlers are called as the
    /// service control manager calls them.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "elviza-tests-" + Guid.NewGuid().ToString("N"));
        public const string EventSourcesRoot = @"SYSTEM\CurrentControlSet\Services\Eventlog\AgilentIOLibraries";

        public readonly string Dir, InstallDir, ObjectsDir, SystemDir;
        public Agilent.TMFramework.Connectivity.ElviZa Service;
        private bool started;

        static ServiceRun()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestRoot, "registry"));
        }

        public ServiceRun(bool withNkoServer = true)
        {
            Dir = Path.Combine(TestRoot, Guid.NewGuid().ToString("N").Substring(0, 8));
            InstallDir = Path.Combine(Dir, "install");
            ObjectsDir = Path.Combine(Dir, "objects");
            SystemDir = Path.Combine(Dir, "system");
            Directory.CreateDirectory(Path.Combine(InstallDir, "bin"));
            Directory.CreateDirectory(SystemDir);
            string built = Path.GetDirectoryName(typeof(ServiceRun).Assembly.Location);
            if (withNkoServer)
                File.Copy(Path.Combine(built, "AgilentNkoServer.exe"), Path.Combine(InstallDir, "AgilentNkoServer.exe"));
            foreach (string helper in new[] { "iproc488.exe", "iproc82357.exe", "siclland.exe" })
                File.Copy(Path.Combine(built, helper), Path.Combine(InstallDir, "bin", helper));

            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
            Environment.SetEnvironmentVariable("KERNEL32_OBJECTS_DIR", ObjectsDir);
            Environment.CurrentDirectory = SystemDir;

            SetValue("RebootOccurred", null);
            SetValue("RebootRequiredVxi", null);
            SetValue("IolsInstallDir", InstallDir);
            SetValue("IOLSVersionString", "9.8.7");
            SetValue("AutoStartIOServer", 1);
            SetValue("NkoStartupTimeoutMilliseconds", 10000);
            SetValue("NkoWatchdogIntervalMilliseconds", 1000);
            SetValue("NkoRestartDelayMilliseconds", 500);
            Registry.LocalMachine.CreateSubKey(EventSourcesRoot).Close();
        }

        public static RegistryKey Key()
        {
            return Registry.LocalMachine.CreateSubKey(IoRegistry.AgilentIOLibrariesKeyName);
        }

        /// <summary>Sets, or with null deletes, one of the service's values, saved at once as IoRegistry saves.</summary>
        public static void SetValue(string name, object value)
        {
            using (RegistryKey key = Key())
            {
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
                key.Flush();
            }
        }

        public Agilent.TMFramework.Connectivity.ElviZa Construct()
        {
            Service = new Agilent.TMFramework.Connectivity.ElviZa();
            return Service;
        }

        /// <summary>OnStart as the service control manager calls it; waits for its thread to end.</summary>
        public void Start()
        {
            if (Service == null)
                Construct();
            started = true;
            Call("OnStart", new object[] { new string[0] });
            WaitFor("Agilent IO Libraries Service is now running.");
        }

        public void Stop()
        {
            started = false;
            Call("OnStop");
        }

        public object Call(string method, params object[] args)
        {
            MethodInfo handler = typeof(Agilent.TMFramework.Connectivity.ElviZa).GetMethod(method,
                BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null);
            return handler.Invoke(Service, args);
        }

        /// <summary>The entries' texts, without the time stamp line the service puts first.</summary>
        public List<string> Messages()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (EventLog log = new EventLog("AgilentIOLibraries"))
                    {
                        return log.Entries.Cast<EventLogEntry>()
                            .Select(e => e.Message.Substring(e.Message.IndexOf('\n') + 1)).ToList();
                    }
                }
                catch (Exception) when (attempt < 20)
                {
                    // Mono's local event log can be read while an entry's file is half written.
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>Waits until count entries contain text; returns the last of them.</summary>
        public string WaitFor(string text, int count = 1, int timeoutMilliseconds = 30000)
        {
            List<string> found = null;
            Assert.True(Eventually(() => (found = Messages().Where(m => m.Contains(text)).ToList()).Count >= count, timeoutMilliseconds),
                string.Format("no {0} entries with '{1}' in:\n{2}", count, text, string.Join("\n", Messages())));
            return found[count - 1];
        }

        public static bool Eventually(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Whether a named event is signalled, seen through the kernel32 stand-in as another process sees it.</summary>
        public bool IsSet(string eventName)
        {
            int handle = GlobalObjectsNative.OpenEvent(0x1F0003, false, eventName);
            Assert.NotEqual(0, handle);
            bool set = GlobalObjectsNative.WaitForSingleObject(handle, 0) == 0;
            GlobalObjectsNative.CloseHandle(handle);
            return set;
        }

        public void ResetEvent(string eventName)
        {
            int handle = GlobalObjectsNative.CreateEvent(IntPtr.Zero, 1, 0, eventName);
            GlobalObjectsNative.ResetEvent(handle);
            GlobalObjectsNative.CloseHandle(handle);
        }

        /// <summary>Processes started from this run's install directory, by program file name.</summary>
        public List<int> Pids(string program = "")
        {
            List<int> pids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    string executable = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0')[0].Replace('\\', '/');
                    if (executable.StartsWith(InstallDir + "/") && (program == "" || executable.EndsWith("/" + program)))
                        pids.Add(pid);
                }
                catch (IOException)
                {
                }
            }
            return pids;
        }

        public void Dispose()
        {
            if (started)
                Stop();
            // Nothing started here may outlive the test.
            foreach (int pid in Pids())
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }
    }
}
