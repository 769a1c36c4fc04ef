/*
 * Runs installutil under mono on the built service executable and expects its installer to be
 * found and run through to its commit step.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElviZa.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallUtilFindsAndRunsTheServiceInstaller()
        {
            // As the README runs it: installutil reads arguments that start with '/' as options.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe ElviZa.exe");
            // Sets the working directory to the test output directory, so the bare name ElviZa.exe
            // resolves there.
            startInfo.WorkingDirectory = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process installUtil = Process.Start(startInfo))
            {
                string output = installUtil.StandardOutput.ReadToEnd();
                installUtil.WaitForExit();
                // A zero exit code alone does not show that the installer ran, so the output must
                // also mention OnCommitted.
                Assert.Equal(0, installUtil.ExitCode);
                Assert.Contains("OnCommitted", output);
            }
        }
    }
}
