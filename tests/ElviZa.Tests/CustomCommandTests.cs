/*
 * Drives one shared running service through its custom command codes and its power, shutdown and
 * session notifications, calling its protected handlers by reflection. The results are read back
 * through the named result events and the event log. File swaps are checked in the working
 * directory, which ServiceRun uses as the system directory. Tests share the service and
 * directories, so each test sets up its own files first.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Agilent.TMFramework.Connectivity;
using Xunit;

namespace ElviZa.Tests
{
    /// <summary>A started service that the tests of one class share.</summary>
    public sealed class StartedService : IDisposable
    {
        /// <summary>
        /// Created and started once for the whole class by xunit's class fixture, and disposed
        /// after the last test of the class, which stops the service and kills its helpers.
        /// </summary>
        public readonly ServiceRun Run = new ServiceRun();

        public StartedService()
        {
            Run.Start();
        }

        public void Dispose()
        {
            Run.Dispose();
        }
    }

    /// <summary>
    /// Custom commands and notifications, delivered to the service's own handlers as the Windows
    /// service control manager delivers them.
    /// </summary>
    public class CustomCommandTests : IClassFixture<StartedService>
    {
        private readonly ServiceRun run;

        public CustomCommandTests(StartedService started)
        {
            run = started.Run;
        }

        /// <summary>Sends the command; returns which result events it left set.</summary>
        private string Command(int command)
        {
            // Both result events are read only after the handler returns. So a code that reports
            // no success, such as 128, proves that the handler reset the flag left by an earlier
            // command.
            run.Call("OnCustomCommand", command);
            return (run.IsSet(IOServiceControllerInterface.CommandSuccessfulEventName) ? "successful " : "")
                + (run.IsSet(IOServiceControllerInterface.CommandCompletedEventName) ? "completed" : "");
        }

        /// <summary>
        /// OnPowerEvent's bool is the answer given to the control manager; false refuses the
        /// request.
        /// </summary>
        private bool PowerEvent(PowerBroadcastStatus status)
        {
            return (bool)run.Call("OnPowerEvent", status);
        }

        private static void WriteFiles(string dir, string gpib32)
        {
            Directory.CreateDirectory(dir);
            // Clears leftovers from earlier tests in the shared directory, so a stale backup
            // cannot change the result.
            foreach (string file in new[] { "gpib-32.dll", "gpib-32.orig.dll", "agtgpib32.dll" })
                if (File.Exists(Path.Combine(dir, file)))
                    File.Delete(Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "gpib-32.dll"), gpib32);
            File.WriteAllText(Path.Combine(dir, "agtgpib32.dll"), "agilent");
        }

        [Fact]
        public void EachCommandResetsTheResultEventsThenReportsItsOutcome()
        {
            // 129 leaves both events set, 128 leaves only completed, and the unknown 200 also ends
            // with completed after it is logged.
            Assert.Equal("successful completed", Command(129));
            Assert.Equal("completed", Command(128));
            Assert.Equal("completed", Command(200));
            run.WaitFor("OnCustomCommand: Unrecognized command 200 received");
        }

        [Fact]
        public void LanServerStopsAndStartsAndRefusesSuspendWhileItRuns()
        {
            // The fixture started siclland.exe, so a suspend query is refused until code 130 stops
            // it.
            Assert.False(PowerEvent(PowerBroadcastStatus.QuerySuspend));

            Assert.Equal("successful completed", Command(130));
            Assert.True(run.IsSet(IOServiceControllerInterface.LanServerKillEventName));
            // 130 sets the kill event and the process then ends; 131 clears the event and one
            // siclland.exe runs again.
            Assert.True(ServiceRun.Eventually(() => run.Pids("siclland.exe").Count == 0));
            Assert.True(PowerEvent(PowerBroadcastStatus.QuerySuspend));

            Assert.Equal("successful completed", Command(131));
            Assert.False(run.IsSet(IOServiceControllerInterface.LanServerKillEventName));
            Assert.True(ServiceRun.Eventually(() => run.Pids("siclland.exe").Count == 1));
            Assert.False(PowerEvent(PowerBroadcastStatus.QuerySuspend));
        }

        [Fact]
        public void Agilent488IsSwappedInAndOutOfTheSystemDirectory()
        {
            // After code 133, the original gpib-32.dll is in gpib-32.orig.dll and the contents of
            // agtgpib32.dll are in its place; 132 reverses that.
            WriteFiles(".", "other");
            Assert.Equal("successful completed", Command(133));
            Assert.Equal("other", File.ReadAllText("gpib-32.orig.dll"));
            Assert.Equal("agilent", File.ReadAllText("gpib-32.dll"));

            // A second enable keeps the original in the backup.
            Assert.Equal("successful completed", Command(133));
            Assert.Equal("other", File.ReadAllText("gpib-32.orig.dll"));

            Assert.Equal("successful completed", Command(132));
            Assert.Equal("other", File.ReadAllText("gpib-32.dll"));
            Assert.False(File.Exists("gpib-32.orig.dll"));

            // With no backup, disabling removes gpib-32.dll.
            Assert.Equal("successful completed", Command(132));
            Assert.False(File.Exists("gpib-32.dll"));
        }

        [Fact]
        public void A488StepThatFailsReportsFailure()
        {
            WriteFiles(".", "other");
            // A gpib-32.dll that can be neither read nor written: a link to a folder that does not exist.
            File.Delete("gpib-32.dll");
            // A symbolic link to a missing target makes every read or write of gpib-32.dll fail.
            System.Diagnostics.Process.Start("ln", "-s /nonexistent/gpib-32.dll gpib-32.dll").WaitForExit();
            try
            {
                // The failed step leaves only "completed", and no backup is created.
                Assert.Equal("completed", Command(133));
                Assert.False(File.Exists("gpib-32.orig.dll"));

                // Enabled before: the backup of the original stays.
                File.WriteAllText("gpib-32.orig.dll", "other");
                // A backup that already exists is left with its contents.
                Assert.Equal("completed", Command(133));
                Assert.Equal("other", File.ReadAllText("gpib-32.orig.dll"));
            }
            finally
            {
                File.Delete("gpib-32.dll");
                File.Delete("gpib-32.orig.dll");
            }
        }

        [Fact]
        public void Agilent488IsSwappedInSysWow64OnlyWhereThereIsOne()
        {
            WriteFiles(".", "other");
            // With no SysWOW64 directory, 136 and 135 leave the working directory's gpib-32.dll as
            // it was.
            Assert.Equal("successful completed", Command(136));
            Assert.Equal("successful completed", Command(135));
            Assert.Equal("other", File.ReadAllText("gpib-32.dll"));
            Assert.False(File.Exists("gpib-32.orig.dll"));

            WriteFiles("SysWOW64", "wow");
            try
            {
                // Once SysWOW64 exists, 136 swaps the file only there; the working directory's
                // copy stays "other".
                Assert.Equal("successful completed", Command(136));
                Assert.Equal("agilent", File.ReadAllText("SysWOW64/gpib-32.dll"));
                Assert.Equal("wow", File.ReadAllText("SysWOW64/gpib-32.orig.dll"));
                Assert.Equal("other", File.ReadAllText("gpib-32.dll"));

                Assert.Equal("successful completed", Command(135));
                Assert.Equal("wow", File.ReadAllText("SysWOW64/gpib-32.dll"));
                Assert.False(File.Exists("SysWOW64/gpib-32.orig.dll"));
            }
            finally
            {
                Directory.Delete("SysWOW64", true);
            }
        }

        [Fact]
        public void UpdateSharedMemoryRewritesWhatOtherProcessesRead()
        {
            // The mapping is seen as a file under ObjectsDir; it is zeroed first, so each byte
            // checked must have been written by code 134.
            string shared = Path.Combine(run.ObjectsDir, "map-Global___AgilentServiceSharedMemoryInfoName");
            File.WriteAllBytes(shared, new byte[2320]);
            Assert.Equal("successful completed", Command(134));
            byte[] memory = File.ReadAllBytes(shared);
            // After 134, the first int reads 2320, the same as the file's length; bytes 4 to 15
            // stay zero, and byte 16 holds 'A'.
            Assert.Equal(2320, BitConverter.ToInt32(memory, 0));
            Assert.Equal(new byte[12], new ArraySegment<byte>(memory, 4, 12));
            Assert.Equal((byte)'A', memory[16]);
        }

        [Fact]
        public void RestartingThePxiResourceManagerLogsItsFailureAndReportsSuccess()
        {
            // Earlier tests may already have logged this failure, so the wait needs one entry more
            // than were counted before.
            int before = run.Messages().FindAll(m => m.StartsWith("Exception raised when starting Agilent PXI Resource Manager")).Count;
            Assert.Equal("successful completed", Command(137));
            run.WaitFor("Exception raised when starting Agilent PXI Resource Manager", before + 1);
        }

        [Fact]
        public void NotificationsAreAnsweredAndLogged()
        {
            Assert.True(PowerEvent(PowerBroadcastStatus.ResumeSuspend));
            run.WaitFor("Returning True from ResumeSuspend power event.");
            Assert.True(PowerEvent(PowerBroadcastStatus.PowerStatusChange));

            run.Call("OnShutdown");
            run.WaitFor("OnShutdown()");

            // SessionChangeDescription has no public constructor, so it is built by reflection
            // with reason SessionLogon and session id 3; the log shows them as "3:SessionLogon".
            object change = Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null, new object[] { SessionChangeReason.SessionLogon, 3 }, null);
            run.Call("OnSessionChange", change);
            run.WaitFor("OnSessionChange(3:SessionLogon)");
        }
    }
}
