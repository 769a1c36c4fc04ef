/*
 * Checks how the service's NkoServer watchdog reacts when the server exits, stops answering on its
 * pipe, cannot be started, or runs with no interval configured. ServiceRun sets a 1000 ms interval
 * and a 500 ms restart delay. Processes are found by their command line under the run's install
 * directory.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.TMFramework.Connectivity;
using Xunit;

namespace ElviZa.Tests
{
    public class WatchdogTests
    {
        private const string NkoServer = "AgilentNkoServer.exe";

        private static bool ANewNkoServerRuns(ServiceRun run, int old)
        {
            // A restart counts only when exactly one NkoServer runs and its pid differs from the
            // killed one.
            return ServiceRun.Eventually(() => run.Pids(NkoServer).Count == 1 && run.Pids(NkoServer)[0] != old);
        }

        [Fact]
        public void AnNkoServerThatExitsIsStartedAndInitializedAgain()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.Start();
                int first = run.Pids(NkoServer).Single();
                // The event is cleared before the kill, so seeing it set later proves that
                // initialization ran again.
                run.ResetEvent(IOServiceControllerInterface.ReadyForIOEventName);

                Process.GetProcessById(first).Kill();
                run.WaitFor("NkoServerWatchdog: NkoServer has exited.");
                run.WaitFor("NkoServerWatchdog: Restarting NkoServer.");
                // Waits for a second readiness entry, the first having come from Start.
                run.WaitFor("NkoServer ready after ", 2);
                Assert.True(run.IsSet(IOServiceControllerInterface.ReadyForIOEventName));
                Assert.True(ANewNkoServerRuns(run, first));
            }
        }

        [Fact]
        public void AnNkoServerThatStopsAnsweringIsKilledAndStartedAgain()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.Start();
                int first = run.Pids(NkoServer).Single();

                // Deleting the pipe's file under ObjectsDir makes the server unreachable while its
                // process keeps running; the watchdog tries twice before restarting it.
                File.Delete(Path.Combine(run.ObjectsDir, "pipe-" + IOServiceControllerInterface.NkoPipeName));
                run.WaitFor("NkoServerWatchdog: NkoServer has stopped responding.  Try once more.");
                run.WaitFor("NkoServerWatchdog: NkoServer has stopped responding. error=");
                run.WaitFor("NkoServer ready after ", 2);
                Assert.True(ANewNkoServerRuns(run, first));
            }
        }

        [Fact]
        public void AnNkoServerThatCannotStartIsTriedAgainAfterTheRestartDelay()
        {
            using (ServiceRun run = new ServiceRun(withNkoServer: false))
            {
                ServiceRun.SetValue("NkoRestartDelayMilliseconds", 1000);
                run.Construct();
                // Calls OnStart directly, not through Start; ServiceRun then does not count the
                // run as started, so Stop is called explicitly below.
                run.Call("OnStart", new object[] { new string[0] });
                Thread.Sleep(3500);
                run.Stop();
                // Counted as files first: Mono's event log reads slowly once it is flooded.
                Assert.InRange(Directory.GetFiles(Path.Combine(run.Dir, "eventlog", "AgilentIOLibraries"), "*.log").Length, 1, 100);
                // With a 1000 ms restart delay over 3.5 seconds, between 2 and 5 restart attempts
                // are accepted.
                Assert.InRange(run.Messages().Count(m => m.Contains("Restarting NkoServer")), 2, 5);
            }
        }

        [Fact]
        public void WithoutAnIntervalNothingIsRestarted()
        {
            using (ServiceRun run = new ServiceRun())
            {
                ServiceRun.SetValue("NkoWatchdogIntervalMilliseconds", null);
                run.Start();
                run.WaitFor("NkoServerWatchdog: Not using NkoWatchdog thread.");

                Process.GetProcessById(run.Pids(NkoServer).Single()).Kill();
                // Two seconds is twice the usual interval, so a running watchdog would have
                // restarted the server by then.
                Thread.Sleep(2000);
                Assert.Empty(run.Pids(NkoServer));
                Assert.DoesNotContain(run.Messages(), m => m.Contains("Restarting NkoServer"));
            }
        }
    }
}
