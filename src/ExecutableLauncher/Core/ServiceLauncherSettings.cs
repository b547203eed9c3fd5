using System;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.SkylineService.ExecutableLauncher.Core
{
    /// <summary>
    /// Contains the settings that the Service Launcher will need when determining readiness.
    /// </summary>
    internal class ServiceLauncherSettings
    {
        /// <summary>
        /// Null command and address plus a negative port mean no readiness check is chosen by the
        /// factory.
        /// </summary>
        public ServiceLauncherSettings()
        {
            CommandPath = null;
            CommandArguments = null;
            HttpUpUri = null;
            // Any negative port means unset; zero is accepted as a port.
            TcpUpPort = -1;
            Timeout = RetryDefaultTimeoutMilliseconds;
        }

        /// <summary>
        /// Path of the command that will be used to determine the service's readiness.
        /// </summary>
        public string CommandPath { get; set; }

        /// <summary>
        /// Arguments that will be associated with the command.
        /// </summary>
        public string CommandArguments { get; set; }

        /// <summary>
        /// Uri to be pinged via HTTP to determine service readiness.
        /// </summary>
        public string HttpUpUri { get; set; }

        /// <summary>
        /// Port that will be used when pinging via TCP.
        /// </summary>
        public int TcpUpPort { get; set; }

        /// <summary>
        /// Timeout duration for services to establish readiness in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        // Default time that the launcher will wait for the service to start up, in milliseconds.
        public const int RetryDefaultTimeoutMilliseconds = 180000;
    }
}
