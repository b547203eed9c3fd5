using System.Threading;

namespace NationalInstruments.Skyline.SkylineService
{
    /// <summary>
    /// Runs the launcher as the service named by the first argument until the service is shut down.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            var service = new LauncherService(args[0], shutdownEvent);
            shutdownEvent.WaitOne();
            service.Dispose();
        }
    }
}
