/*
 * Builds the set of environment variables handed to a launched service. It draws on four sources:
 * configuration sections, optional AMQP settings, a management port read from the registry, and
 * fixed directory paths. GetEnvironmentVariables runs SetEnvironmentVariables. That method first
 * adds the services listed in a process environment variable to the constructor's service name. It
 * then writes each service's section keys, adds AMQP and broker values only when the AMQP flag is
 * TRUE, and finishes with the common path variables. Every step writes into one shared dictionary
 * by name, so a later step replaces an earlier entry with the same name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.ConfigurationService;

namespace NationalInstruments.Skyline.SkylineService.ExecutableLauncher.Core
{
    internal class EnvironmentVariableHandler
    {
        private const string AmqpInfix = "AMQP";
        private const string SharedInfix = "SHARED";

        private const string CommonPathsPrefix = "COMMON_PATHS";
        private const string EnvironmentVariablePrefix = "SKYLINE_";

        private const string MessageBrokerKeyName = @"Software\National Instruments\Skyline\MessageBroker\CurrentVersion";
        private const string MessageBrokerManagementPortName = "ManagementPort";

        private const string SkylineProgramDataDirPathInfix = "SKYLINEPROGRAMDATA";
        private const string NISharedProgramFilesDirPathInfix = "NI_PROGRAMFILES_";
        private const string SkylineDataDirPathInfix = "DATA";
        private const string SkylineServiceDescriptorConfigDirPathInfix = "SERVICE_DESCRIPTORS";
        private const string SkylineHttpConfigurationsDirPathInfix = "HTTP_CONFIGURATIONS";
        private const string HttpConfigurationsDirectoryName = "HttpConfigurations";
        private const string SkylineWebServerConfigurationDirPathInfix = "WEBSERVER";

        /// <summary>
        /// Shared output of every Set* step; indexer assignment means the last write for a name
        /// wins, so common paths set at the end override any same-named configuration key.
        /// </summary>
        private readonly Dictionary<string, string> _environmentVariables = new Dictionary<string, string>();
        private readonly IList<SectionKeyValues> _configurationSections;
        /// <summary>
        /// Seeded with the constructor's service name; services named in the launcher environment
        /// variable are appended to it before any section is read.
        /// </summary>
        private readonly List<string> _serviceNames;
        private readonly ITraceLogger _traceLogger;

        public EnvironmentVariableHandler(IList<SectionKeyValues> configurationSections, string serviceName, ITraceLogger traceLogger)
        {
            _configurationSections = configurationSections;
            _serviceNames = new List<string> { serviceName };
            _traceLogger = traceLogger;
        }

        public IReadOnlyDictionary<string, string> GetEnvironmentVariables()
        {
            // The dictionary is filled on each call before being returned, and the caller receives
            // the field itself rather than a copy.
            SetEnvironmentVariables();

            return _environmentVariables;
        }

        private void SetEnvironmentVariables()
        {
            // Extra service names must be added before the loop below so that their sections are
            // read too.
            if (IsLauncherProvideConfigurationForServicesSet())
            {
                _serviceNames.AddRange(GetLauncherProvideConfigurationForServices());
            }

            foreach (var serviceName in _serviceNames)
            {
                SetEnvironmentVariablesFromConfigSection(serviceName);
            }

            // AMQP and broker values are added only when the flag is TRUE, while the common paths
            // are set in every case.
            if (IsLauncherProvideAmqpConfigurationSet())
            {
                SetEnvironmentVariablesForAmqpConnection();
                SetEnvironmentVariablesForMessageBroker();
            }

            SetEnvironmentVariablesForCommonPaths();
        }

        private void SetEnvironmentVariablesFromConfigSection(string serviceName)
        {
            var section = ConfigurationManagerService.GetSection(_configurationSections, serviceName);

            // A missing section is logged and skipped, so one unknown service name does not stop
            // the remaining services from being processed.
            if (section == null)
            {
                _traceLogger.Info("Warning: No configuration section found for service. Skipping setting environment variables for service name: " + serviceName);
                return;
            }

            // For example, the service name "ServiceA" gives the prefix "SKYLINE_SERVICEA_".
            var prefix = EnvironmentVariablePrefix + serviceName.ToUpperInvariant() + "_";

            foreach (var entry in section)
            {
                var environmentVariableName = GetEnvironmentVariableName(prefix, entry.Key);

                // Null values are skipped, so they neither add a variable nor clear one written
                // earlier.
                if (entry.Value != null)
                {
                    _environmentVariables[environmentVariableName] = entry.Value;
                }
            }
        }
        
        private static string GetEnvironmentVariableName(string prefix, string configurationKey)
        {
            // Only dots are replaced; for example, the prefix "SKYLINE_SERVICEA_" with the key
            // "Logging.Level" gives "SKYLINE_SERVICEA_LOGGING_LEVEL".
            var environmentVariableSuffix = configurationKey.Replace('.', '_').ToUpperInvariant();
            return prefix + environmentVariableSuffix;
        }

        private void SetEnvironmentVariablesForAmqpConnection()
        {
            var amqpConfiguration = AmqpConfigurationManager.GetConfiguration();
            var amqpSectionPrefix = EnvironmentVariablePrefix + AmqpInfix + "_";

            // Each public property of the AMQP configuration becomes one variable named after the
            // property, so a property "Port" would give "SKYLINE_AMQP_PORT"; its value is taken
            // with ToString.
            foreach (var propertyInfo in amqpConfiguration.GetType().GetProperties())
            {
                var value = propertyInfo.GetValue(amqpConfiguration);

                if (value != null)
                {
                    var environmentVariableName = GetEnvironmentVariableName(amqpSectionPrefix, propertyInfo.Name);

                    _environmentVariables[environmentVariableName] = value.ToString();
                }
            }
        }

        private void SetEnvironmentVariablesForMessageBroker()
        {
            var messageBrokerSectionPrefix = EnvironmentVariablePrefix + AmqpInfix + "_";
            // Reads the 64-bit registry view, so the same key is found whatever the bitness of
            // this process; a missing subkey leaves value null.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var subKey = key.OpenSubKey(MessageBrokerKeyName);
            var value = subKey?.GetValue(MessageBrokerManagementPortName);

            // Only a value stored as an integer (DWORD) is used; any other type, or no value at
            // all, adds nothing. A match produces "SKYLINE_AMQP_MANAGEMENTPORT", formatted with
            // the invariant culture.
            if (value is int integerValue)
            {
                var environmentVariableName = GetEnvironmentVariableName(messageBrokerSectionPrefix, MessageBrokerManagementPortName);

                _environmentVariables[environmentVariableName] = integerValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static bool IsLauncherProvideAmqpConfigurationSet()
        {
            // Compared case-insensitively, so "true" and "True" both count; an unset variable
            // gives null and therefore false.
            return Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherProvideAmqpConfiguration)?.ToUpperInvariant() == "TRUE";
        }

        private static bool IsLauncherProvideConfigurationForServicesSet()
        {
            // Any value counts as set, even an empty one; only an absent variable returns false.
            return Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherProvideConfigurationForServices) != null;
        }

        private static IEnumerable<string> GetLauncherProvideConfigurationForServices()
        {
            // Splits on commas and trims each entry; for example, "A, B" yields "A" and "B".
            var services = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherProvideConfigurationForServices).Split(",");

            return services.Select(service => service.Trim());
        }

        private void SetEnvironmentVariablesForCommonPaths()
        {
            // Every path variable below except the last shares the prefix "SKYLINE_COMMON_PATHS_".
            var commonPathsPrefix = EnvironmentVariablePrefix + CommonPathsPrefix + "_";
            var skylineProgramDataDirPathName = commonPathsPrefix + SkylineProgramDataDirPathInfix;
            _environmentVariables[skylineProgramDataDirPathName] = SkylinePathConstants.ApplicationDataDirectory;

            var skylineDataDirPathName = commonPathsPrefix + SkylineDataDirPathInfix;
            _environmentVariables[skylineDataDirPathName] = SkylinePathConstants.DataDirectory;

            var skylineServiceDescriptorConfigDirPathName = commonPathsPrefix + SkylineServiceDescriptorConfigDirPathInfix;
            _environmentVariables[skylineServiceDescriptorConfigDirPathName] = SkylinePathConstants.ServiceDescriptorsConfigurationDirectory;

            var skylineHttpConfigDirPathName = commonPathsPrefix + SkylineHttpConfigurationsDirPathInfix;
            // This directory is derived by joining the base configuration directory with
            // "HttpConfigurations".
            _environmentVariables[skylineHttpConfigDirPathName] = Path.Combine(SkylinePathConstants.BaseConfigurationDirectory, HttpConfigurationsDirectoryName);

            var skylineWebServerConfigDirPathName = commonPathsPrefix + SkylineWebServerConfigurationDirPathInfix;
            _environmentVariables[skylineWebServerConfigDirPathName] = HttpLocalhost.GetWebServerConfigDirectory();

            // This name does not use the SKYLINE_ prefix and becomes "NI_PROGRAMFILES_SHARED".
            var niSharedProgramFilesDirPathName = NISharedProgramFilesDirPathInfix + SharedInfix;
            _environmentVariables[niSharedProgramFilesDirPathName] = SkylinePathConstants.SharedProgramFilesDirectory;
        }
    }
}
