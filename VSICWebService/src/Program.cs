using System.Linq;
using CacheServer;
using EPSecLib;
using EPSecWebService;
using log4net;

namespace VSICWebService
{
    /// <summary>
    /// Starts the cache server and its web service, and stops both when WaitForExit returns. With
    /// --emulate the EPSec emulation stands in for the host library.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var service = new Service();
            IEPSecApi emulatedEPSec = args.Contains("--emulate") ? new EPSecEmulationAPI() : null;
            if (emulatedEPSec != null)
            {
                service.EPSec = emulatedEPSec;
            }
            if (!service.StartService())
            {
                return 1;
            }
            var webService = new VSICWebService(service, emulatedEPSec);
            service.WaitForExit();
            webService.Shutdown();
            service.StopService();
            return 0;
        }
    }
}
