/*
 * Provides ways to check whether a launched service is ready. The factory picks one strategy from
 * the settings in a fixed order: a command path first, then an HTTP up URI, then a non-negative
 * TCP port. It returns null when none of these is set. The HTTP strategy sends a blocking GET from
 * its own HttpClient for both checks and disposes of that client when it is itself disposed.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.ServiceStatus;

namespace NationalInstruments.Skyline.SkylineService.ExecutableLauncher.Core
{
    internal class PingHttpUpRouteStrategy : IPingServiceStrategy, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _upUri;
        private bool _disposed;

        public PingHttpUpRouteStrategy(string upUri)
        {
            _httpClient = new HttpClient();
            _upUri = new Uri(upUri);
        }

        /// <summary>
        /// Any success status means live; an HttpRequestException yields false, while other
        /// exception types are not caught here.
        /// </summary>
        public bool IsServiceLive()
        {
            try
            {
                var response = _httpClient.GetAsync(_upUri).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch (HttpRequestException)
            { }

            return false;
        }

        /// <summary>
        /// Migrating only when the status is 503 and the JSON body's Status equals
        /// "TransitionInProgress". The body is parsed before the status is checked, so a non-JSON
        /// body is caught as a JsonException and gives false.
        /// </summary>
        public bool IsServiceMigrating()
        {
            try
            {
                var response = _httpClient.GetAsync(_upUri).GetAwaiter().GetResult();
                var upResponse = JsonConvert.DeserializeObject<UpResponse>(response.Content.ReadAsStringAsync().Result);
                if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    if (upResponse?.Status == nameof(ServiceState.TransitionInProgress))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is HttpRequestException)
            {
                Console.WriteLine("Exception occured while trying to determine if service is migrating. Details: " + ex.Message);
            }

            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeated call, or a call with disposing false, does nothing.
            if (_disposed || !disposing)
            {
                return;
            }

            _httpClient.Dispose();
            _disposed = true;
        }
    }

    internal class PingServiceStrategyFactory
    {
        public static IPingServiceStrategy Create(ServiceLauncherSettings settings, ITraceLogger logger)
        {
            if (settings.CommandPath != null)
            {
                return new PingCommandStrategy(settings.CommandPath, settings.CommandArguments, settings.Timeout, logger);
            }

            if (settings.HttpUpUri != null)
            {
                return new PingHttpUpRouteStrategy(settings.HttpUpUri);
            }

            // ServiceLauncherSettings defaults this port to -1, meaning unset, so port 0 is still
            // treated as set.
            if (settings.TcpUpPort >= 0)
            {
                return new PingTcpUpRouteStrategy(settings.TcpUpPort);
            }

            // No readiness setting is present, so callers must handle a null strategy.
            return null;
        }
    }

    internal interface IPingServiceStrategy : IDisposable
    {
        bool IsServiceLive();

        bool IsServiceMigrating();
    }
}
