/*
 * Starts and stops whole service runs and checks the order of their log entries, the events and
 * shared memory they leave, the registry values they write, and the helper processes they own. A
 * second run has no NkoServer and checks that the other helpers still start.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.TMFramework.Connectivity;
using Xunit;

namespace ElviZa.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartRunsEverythingInOrderAndStopEndsIt()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.Start();
                string[] expected =
                {
                    "Agilent IO Libraries Service version 9.8.7 is initialized.",
                    "Agilent IO Libraries Service is starting.  pid = ",
                    "Started process: ",
                    "NkoServer has signaled that it is running",
                    "NkoServer ready after ",
                    "Started process: ",
                    "Started process: ",
                    "Remote IO Server started",
                    "Agilent IO Libraries Service is now running.",
                };
                var messages = run.Messages();
                int at = 0;
                foreach (string text in expected)
                {
                    // Each search starts after the previous match, so the entries must appear in
                    // this order; for example, the second and third "Started process" must come
                    // after the NkoServer becomes ready.
                    at = messages.FindIndex(at, m => m.StartsWith(text));
                    Assert.True(at >= 0, "missing in order: " + text + "\n" + string.Join("\n", messages));
                    at++;
                }
                int ready = messages.FindIndex(m => m.StartsWith("NkoServer ready after "));
                // The watchdog thread may log at any point, so it is checked apart from the list,
                // only to come after the readiness entry.
                Assert.True(messages.FindIndex(m => m.StartsWith("NkoServerWatchdog: thread has started.")) > ready, string.Join("\n", messages));
                Assert.True(run.IsSet(IOServiceControllerInterface.ServiceRunningEventName));
                Assert.True(run.IsSet(IOServiceControllerInterface.ReadyForIOEventName));
                byte[] shared = File.ReadAllBytes(Path.Combine(run.ObjectsDir, "map-Global___AgilentServiceSharedMemoryInfoName"));
                // The mapping's first int holds 2320 and the next holds 0.
                Assert.Equal(2320, BitConverter.ToInt32(shared, 0));
                Assert.Equal(0, BitConverter.ToInt32(shared, 4));
                using (var key = ServiceRun.Key())
                {
                    // Starting writes RebootOccurred as the number 1 and RebootRequiredVxi as the
                    // string "0"; ServiceRun deleted both beforehand.
                    Assert.Equal(1, key.GetValue("RebootOccurred"));
                    Assert.Equal("0", key.GetValue("RebootRequiredVxi"));
                }
                // Four processes run from the install directory: the NkoServer and the three
                // helpers in bin.
                Assert.True(ServiceRun.Eventually(() => run.Pids().Count == 4));

                run.Stop();
                Assert.True(run.IsSet(IOServiceControllerInterface.ServiceStoppingEventName));
                Assert.True(run.IsSet(IOServiceControllerInterface.LanServerKillEventName));
                // Stopping sets the stopping and kill events, then every helper must end before
                // the final "has stopped" entry.
                Assert.True(ServiceRun.Eventually(() => run.Pids().Count == 0), "helpers still run");
                Assert.StartsWith("Agilent IO Libraries Service has stopped.  pid = ", run.Messages().Last());
            }
        }

        [Fact]
        public void WithoutTheNkoServerTheFailureIsLoggedAndTheRestStillStarts()
        {
            using (ServiceRun run = new ServiceRun(withNkoServer: false))
            {
                // A 1000 ms timeout keeps the failed wait short, and deleting the interval leaves
                // no watchdog to retry.
                ServiceRun.SetValue("NkoStartupTimeoutMilliseconds", 1000);
                ServiceRun.SetValue("NkoWatchdogIntervalMilliseconds", null);
                run.Start();
                run.WaitFor("Unable to start process 'AgilentNkoServer.exe'");
                run.WaitFor("Unable to initialie NkoServer.");
                // ReadyForIO stays clear while ServiceRunning is set, so the service reports
                // itself running without the NkoServer.
                Assert.False(run.IsSet(IOServiceControllerInterface.ReadyForIOEventName));
                Assert.True(run.IsSet(IOServiceControllerInterface.ServiceRunningEventName));
                Assert.True(ServiceRun.Eventually(() => run.Pids("iproc488.exe").Count == 1 && run.Pids("iproc82357.exe").Count == 1));
            }
        }
    }
}
