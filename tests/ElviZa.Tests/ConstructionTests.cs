/*
 * Checks what constructing the service does on its own: the first log entry, where IoLog output
 * goes, and the event sources it registers, including when their parent key is missing.
 */
using System.IO;
using System.Linq;
using Agilent.TMFramework.Connectivity;
using Microsoft.Win32;
using Xunit;

namespace ElviZa.Tests
{
    public class ConstructionTests
    {
        [Fact]
        public void ConstructionLogsTheVersionRoutesIoLogAndRegistersTheUnmanagedSources()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.Construct();
                // The version comes from the IOLSVersionString value that ServiceRun writes.
                Assert.Equal("Agilent IO Libraries Service version 9.8.7 is initialized.", run.Messages().First());

                IoLog.Error("the error", "Category");
                IoLog.Message("the message", "Category");
                // Errors get an "ERROR: " prefix before the category, and plain messages get only
                // the category.
                Assert.StartsWith("ERROR: Category: ", run.WaitFor("the error"));
                Assert.StartsWith("Category: ", run.WaitFor("the message"));

                using (RegistryKey sources = Registry.LocalMachine.OpenSubKey(ServiceRun.EventSourcesRoot))
                {
                    // All 24 sources must sit under the one key; three of them are sampled to
                    // check that their message file path is built from IolsInstallDir.
                    Assert.Equal(24, sources.GetSubKeyNames().Length);
                    foreach (string source in new[] { "Agilent NKO Client", "Visa", "GpibVxi" })
                        using (RegistryKey key = sources.OpenSubKey(source))
                            Assert.Equal(Path.Combine(run.InstallDir, @"bin\sicllog.dll"), key.GetValue("EventMessageFile"));
                }
            }
        }

        [Fact]
        public void WithoutTheEventLogKeyTheFailureIsLoggedAndConstructionCompletes()
        {
            using (ServiceRun run = new ServiceRun())
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServiceRun.EventSourcesRoot);
                // With the key deleted, registration fails, but the constructor still returns a
                // service and logs the failure as its last entry.
                Assert.NotNull(run.Construct());
                Assert.Contains("ERROR: CreateUnmanagedEventLogRegistryKeys: ", run.Messages().Last());
            }
        }
    }
}
