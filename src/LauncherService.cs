#define CODE_ANALYSIS
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Messages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.SkylineService
{
    public class LauncherService : ManagedServiceBase
    {
        Process _process;
        bool _configured;
        bool _killed;
        bool _disposed;

        public LauncherService(string serviceName, ManualResetEvent shutdownEvent)
            : base(serviceName, shutdownEvent)
        {
            // Launch runs before base.Initialize, so an early exit of the child can set
            // CurrentState before configuration arrives.
            Launch();

            base.Initialize();
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // Any configuration is accepted. Its only effect is that a later child exit ends the
            // service with the child's exit code.
            _configured = true;
            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void Launch()
        {
            string launchPath = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherFileName);
            if (launchPath == null)
            {
                Console.WriteLine("Error: No executable path specified");
                // An unset variable ends the service with exit code -1, while a failure to start
                // or monitor the child ends it with -2.
                Environment.Exit(-1);
            }

            string arguments = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherArguments) ?? string.Empty;
            try
            {
                // The child starts suspended so the Exited handler and the process monitor are in
                // place before it runs. If it exited quickly, that exit would otherwise go unseen.
                _process = ProcessUtilities.CreateSuspendedProcess(launchPath, arguments, null);
                _process.EnableRaisingEvents = true;

                _process.Exited += new EventHandler(
                    delegate(object o, EventArgs e)
                    {
                        // A process exit that KillChild caused is expected and is ignored here. An
                        // exit before configuration marks the service as Error instead of exiting.
                        if (!_killed)
                        {
                            if (_configured)
                            {
                                int exitCode = _process.ExitCode;
                                // Clearing the field before exiting keeps Dispose from touching
                                // the process again; without the reference, the process object is
                                // left for the finalizer to release.
                                _process = null; // Don't want to double dispose and let the GC finalize it for us if it needs to.
                                Environment.Exit(exitCode);
                            }
                            else
                            {
                                CurrentState = ServiceState.Error;
                            }
                        }
                    }
                );

                ProcessMonitor.Instance.AddProcess(_process.Handle);
                ProcessUtilities.ResumeProcess(_process);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Environment.Exit(-2);
            }
        }

        protected override void Shutdown()
        {
            KillChild();
            base.Shutdown();
        }

        void KillChild()
        {
            if (_process != null && !_killed)
            {
                // Setting the flag before signalling the child makes the Exited handler ignore the
                // exit this shutdown causes. It also makes repeated calls from Shutdown and
                // Dispose do nothing.
                _killed = true;
                try
                {
                    // CloseMainWindow returns false when the process has no main window, such as a
                    // console program, so Ctrl+C is sent instead.
                    if (_process.CloseMainWindow() == false)
                    {
                        // in case no window was found, send Ctrl+C
                        SystemControl.FreeConsoleAndSendCtrlC(_process.Id);
                    }

                    // The child gets 10000 ms, ten seconds, to close on its own before it is
                    // killed.
                    if (!_process.WaitForExit(10000))
                    {
                        _process.Kill();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Ignore if cannot get information due to privilege of process
                    // Ignore if the associated process has been terminated
                }
                catch (InvalidOperationException)
                {
                    // Ignore if no process is associated with this object. This can occur if the process
                    // already exited and we tried anyway
                }

            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    if (_process != null)
                    {
                        KillChild();
                        // This is a final kill in case KillChild returned early or an exception
                        // was swallowed while the child was still running.
                        if (!_process.HasExited)
                        {
                            try
                            {
                                _process.Kill();
                            }
                            catch (System.ComponentModel.Win32Exception)
                            {
                                // Ignore if cannot get information due to privilege of process
                                // Ignore if the associated process has been terminated
                            }
                            catch (InvalidOperationException)
                            {
                                // Ignore if no process is associated with this object. This can occur if the process
                                // already exited and we tried anyway
                            }
                        }
                        _process.Dispose();
                    }
                }
            }
            base.Dispose(disposing); // Always do the base dispose class last
        }
    }
}
