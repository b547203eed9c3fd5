/*
 * Tests the built launcher by starting it with dotnet under the service name TestService, naming
 * the child executable and its arguments in environment variables. StartLauncher builds and starts
 * that process; RunLauncher waits up to 30 seconds for it, then returns its exit code and whole
 * standard output. The SIGTERM test instead reads the output line by line while the launcher is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NationalInstruments.Skyline.SkylineService.Tests
{
    /// <summary>
    /// Runs the built launcher as a process of its own, since it ends itself with Environment.Exit.
    /// </summary>
    public class LauncherServiceTests
    {
        private static Process StartLauncher(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExecutableLauncher.dll"));
            startInfo.ArgumentList.Add("TestService");
            // Clears any inherited value, so a null fileName really leaves the executable unnamed.
            startInfo.Environment.Remove("SKYLINE_LAUNCHER_FILENAME");
            if (fileName != null)
            {
                startInfo.Environment["SKYLINE_LAUNCHER_FILENAME"] = fileName;
            }
            startInfo.Environment["SKYLINE_LAUNCHER_ARGUMENTS"] = arguments;
            return Process.Start(startInfo);
        }

        private static int RunLauncher(string fileName, string arguments, out string output)
        {
            using var launcher = StartLauncher(fileName, arguments);
            Assert.True(launcher.WaitForExit(30000));
            output = launcher.StandardOutput.ReadToEnd();
            return launcher.ExitCode;
        }

        [Fact]
        public void LaunchesTheExecutableWithItsArgumentsAndPassesItsExitCodeOn()
        {
            // The shell gets alpha as $0, so it prints "got alpha" and then exits with 3.
            Assert.Equal(3, RunLauncher("/bin/sh", "-c \"echo got $0; sleep 1; exit 3\" alpha", out var output));
            Assert.Contains("got alpha", output);
        }

        [Fact]
        public void EndsWithMinusOneWhenNoExecutableIsNamed()
        {
            // A Linux exit status keeps only its low eight bits, so -1 shows as 255 and -2 as 254.
            Assert.Equal(255, RunLauncher(null, string.Empty, out var output));
            Assert.Contains("Error: No executable path specified", output);
        }

        [Fact]
        public void EndsWithMinusTwoWhenTheExecutableCannotStart()
        {
            Assert.Equal(254, RunLauncher("/nonexistent/program", string.Empty, out _));
        }

        [Fact]
        public void ShutdownOnSigtermEndsTheChild()
        {
            // The child shell prints its own id, then exec keeps that id for sleep.
            using var launcher = StartLauncher("/bin/sh", "-c \"echo $$; exec sleep 60\"");
            int childId = 0;
            bool live = false;
            // Read until both the child's id and the launcher's Live state have appeared.
            while (childId == 0 || !live)
            {
                var line = launcher.StandardOutput.ReadLine();
                Assert.NotNull(line);
                live |= line.EndsWith("Live");
                if (int.TryParse(line, out var id))
                {
                    childId = id;
                }
            }

            Process.Start("kill", "-TERM " + launcher.Id).WaitForExit();

            Assert.True(launcher.WaitForExit(15000));
            // With no /proc entry left for the child's id, the child has ended.
            Assert.False(Directory.Exists("/proc/" + childId));
        }
    }
}
