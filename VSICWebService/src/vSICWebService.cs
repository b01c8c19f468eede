/*
 * Runs the web service host. The constructor copies the cache server, the service and the emulated
 * EPSec API into static properties that request handlers read, then Init initializes the host and
 * starts it on ListeningOn plus "/". Shutdown stops that host, and AreURIsEqual matches a
 * requested URL against a route by path alone.
 */
using CacheServer;
using EPSecLib;
using log4net;
using System;
using System.Reflection;

namespace VSICWebService
{
    public class VSICWebService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private WebServiceHost appHost;
        /// <summary>
        /// Static, so a second VSICWebService instance replaces these values for every handler
        /// reading them.
        /// </summary>
        private static ICacheServer cacheServer = null;
        private static Service service = null;
        private static IEPSecApi emulatedEPSec = null;

        public VSICWebService(Service serv, IEPSecApi emulatedEPSec)
        {
            Log.Debug("Inside vSIC webservice ctor...");
            appHost = new WebServiceHost();
            // The statics are set before Init, so they are already in place when the host starts
            // listening.
            CacheServer = serv.CacheServer;
            Service = serv;
            EmulatedEPSec = emulatedEPSec;
            Init();
        }

        public static ICacheServer CacheServer
        {
            get { return cacheServer; }
            internal set { cacheServer = value; }
        }

        public static Service Service
        {
            get { return service; }
            internal set { service = value; }
        }

        public static IEPSecApi EmulatedEPSec
        {
            get { return VSICWebService.emulatedEPSec; }
            internal set { VSICWebService.emulatedEPSec = value; }
        }

        public static bool AreURIsEqual(string uriRequested, string uriString)
        {
            Uri requestedUri = new Uri(uriRequested);
            if (Uri.Compare(requestedUri, new Uri(uriString), UriComponents.Path, UriFormat.SafeUnescaped, StringComparison.InvariantCulture) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever Stop does not throw.
        /// </summary>
        public bool Shutdown()
        {
            appHost.Stop();
            return true;
        }

        private void Init()
        {
            try
            { 
                // A failed Init is logged and thrown on to the caller; nothing starts listening.
                appHost.Init();
            }
            catch ( System.Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
            Log.Debug("App Host init completed properly.");
            Log.DebugFormat("vSIC web service created at {0}, listening on {1}", DateTime.Now, UriConstants.ListeningOn);
            appHost.Start(UriConstants.ListeningOn+"/");
        }
    }
}
