// Stand-in for the message bus library (NationalInstruments.Skyline.MessageBus), which no registry
// serves. ManagedServiceBase is a plain stand-in for the service host: the service manager and its
// message bus are not rebuilt, so a service gets an empty configuration and reports its state on
// standard output.

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Messages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The service's console output.
    /// </summary>
    public static class Console
    {
        /// <summary>
        /// Writes the line to standard output.
        /// </summary>
        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }
    }

    /// <summary>
    /// Base of a managed service: it hands the service its configuration, reports its state and
    /// shuts it down on Ctrl+C or SIGTERM.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly string _serviceName;
        private readonly ManualResetEvent _shutdownEvent;
        private PosixSignalRegistration _terminateRegistration;
        private ServiceState _currentState;

        protected ManagedServiceBase(string serviceName, ManualResetEvent shutdownEvent)
        {
            _serviceName = serviceName;
            _shutdownEvent = shutdownEvent;
        }

        /// <summary>
        /// The service's state; each state it is set to is written to the console.
        /// </summary>
        protected ServiceState CurrentState
        {
            get
            {
                return _currentState;
            }
            set
            {
                _currentState = value;
                Console.WriteLine(_serviceName + " state: " + value);
            }
        }

        /// <summary>
        /// Makes Ctrl+C and SIGTERM shut the service down, then hands it its configuration, which is
        /// empty here; a service that takes it and has not set Error becomes Live.
        /// </summary>
        protected void Initialize()
        {
            System.Console.CancelKeyPress += OnCancelKeyPress;
            _terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                Shutdown();
            });

            if (TrySetConfiguration(new List<SectionKeyValues>()) == null && CurrentState != ServiceState.Error)
            {
                CurrentState = ServiceState.Live;
            }
        }

        /// <summary>
        /// Takes the service's configuration; returns null when it is accepted.
        /// </summary>
        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        /// <summary>
        /// Sets the shutdown event that the service's owner waits on.
        /// </summary>
        protected virtual void Shutdown()
        {
            _shutdownEvent.Set();
        }

        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            Shutdown();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                System.Console.CancelKeyPress -= OnCancelKeyPress;
                _terminateRegistration?.Dispose();
            }
        }
    }
}
