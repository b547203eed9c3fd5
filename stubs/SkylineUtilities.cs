// Stand-in for the utilities library (NationalInstruments.Skyline.SkylineUtilities), which no
// registry serves, written for Linux: the launcher's variables, starting a process suspended,
// Ctrl+C as SIGINT, and a plain stand-in for the process monitor.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Names of the environment variables that the launcher reads.
    /// </summary>
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// Path of the executable to launch.
        /// </summary>
        public const string LauncherFileName = "SKYLINE_LAUNCHER_FILENAME";

        /// <summary>
        /// Arguments of the executable to launch.
        /// </summary>
        public const string LauncherArguments = "SKYLINE_LAUNCHER_ARGUMENTS";
    }

    /// <summary>
    /// Starts processes that do not run until they are resumed.
    /// </summary>
    public static class ProcessUtilities
    {
        private const UnixFileMode ExecuteModes = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

        /// <summary>
        /// Starts the program in the working directory, or the caller's when it is null, stopped
        /// before it runs: a shell stops itself, then replaces itself with the program, so the
        /// process's id, exit and exit code are the program's. The arguments are split as
        /// ProcessStartInfo.Arguments splits them. Throws when no executable file has that name.
        /// </summary>
        public static Process CreateSuspendedProcess(string fileName, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo("/bin/sh")
            {
                Arguments = "-c \"kill -STOP $$; exec \\\"$0\\\" \\\"$@\\\"\" \"" + FindExecutable(fileName) + "\" " + arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false
            };
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Waits until the process has stopped itself, then lets it run.
        /// </summary>
        public static void ResumeProcess(Process process)
        {
            while (!process.HasExited && !IsStopped(process.Id))
            {
                Thread.Sleep(1);
            }
            NativeMethods.Kill(process.Id, NativeMethods.SigCont);
        }

        private static bool IsStopped(int processId)
        {
            // The state follows the command name, which stands in parentheses and may hold spaces.
            var stat = File.ReadAllText("/proc/" + processId + "/stat");
            return stat[stat.LastIndexOf(')') + 2] == 'T';
        }

        /// <summary>
        /// A name with a slash is a path from the current directory; any other name is looked up
        /// in PATH, as starting a process does.
        /// </summary>
        private static string FindExecutable(string fileName)
        {
            var candidates = fileName.Contains('/')
                ? new[] { fileName }
                : (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':').Select(directory => Path.Combine(directory, fileName));
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate) && (File.GetUnixFileMode(candidate) & ExecuteModes) != 0)
                {
                    return Path.GetFullPath(candidate);
                }
            }
            throw new Win32Exception("An error occurred trying to start process '" + fileName + "': no executable file by that name");
        }
    }

    /// <summary>
    /// Signals to other processes.
    /// </summary>
    public static class SystemControl
    {
        /// <summary>
        /// Sends the process Ctrl+C, which on Linux is SIGINT.
        /// </summary>
        public static void FreeConsoleAndSendCtrlC(int processId)
        {
            NativeMethods.Kill(processId, NativeMethods.SigInt);
        }
    }

    /// <summary>
    /// Plain stand-in for the Windows job object that ties the launched processes to the launcher:
    /// it only keeps their handles.
    /// </summary>
    public sealed class ProcessMonitor
    {
        private readonly List<IntPtr> _processHandles = new List<IntPtr>();

        public static ProcessMonitor Instance { get; } = new ProcessMonitor();

        public void AddProcess(IntPtr processHandle)
        {
            _processHandles.Add(processHandle);
        }
    }

    internal static class NativeMethods
    {
        internal const int SigInt = 2;
        internal const int SigCont = 18;

        [DllImport("libc", EntryPoint = "kill")]
        internal static extern int Kill(int processId, int signal);
    }
}
