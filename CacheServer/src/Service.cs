using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

using Mono.Unix;
using log4net;

using EPSecLib;
using CacheServerShared;
using CIPluginLib;

namespace CacheServer
{
    /// <summary>
    /// Owns the EPSec, CVE and performance-logging setup. StartService brings them up in order,
    /// StopService takes them down, and WaitForExit blocks until a shutdown signal arrives.
    /// </summary>
    public class Service
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ICacheServer cacheServer = new CacheServer(null);
        private IEPSecApi epsec = EPSecApi.Instance;
        private IEPSecHandler handler;
        private GuestLibrary guestLibrary;

        private ICVEApi cve = new CVEApi();
        private ICVEHandle cveHandle;

        private PerformanceLogger perfLogger;

        public IEPSecApi EPSec { set { this.epsec = value; } }

        public ICVEApi CVE { set { this.cve = value; } }

        public IEPSecHandler Handler { get { return this.handler; } }

        public GuestLibrary GuestLibrary { get { return this.guestLibrary; } internal set { this.guestLibrary = value; } }

        public ICacheServer CacheServer { get { return this.cacheServer; } }


        public bool StartService() {
            Log.Info("Starting service...");
            CacheConfigurationSection section = CacheConfigurationSection.Get();
            IEPSecConfiguration epsecConfig = section.EPSec;
            IStatsConfiguration statsConfig = section.Stats;

            // Created only on the first start, because a second instance would add another
            // appender to the same named logger and write duplicate rows.
            if(perfLogger == null)
            {
                // The order added here is the column order of the CSV file.
                List<ICachePerformanceCounter> counters = new List<ICachePerformanceCounter>();
                counters.Add(CachePerformance.Counters.Guests);
                counters.Add(CachePerformance.Counters.Requests);
                counters.Add(CachePerformance.Counters.Submits);
                counters.Add(CachePerformance.Counters.Items);
                counters.Add(CachePerformance.Counters.CleanItems);

                perfLogger = new PerformanceLogger("vSIC_Perf", counters, statsConfig);
            }

            /* Initialize EPSec */
            Dictionary<string, string> initOptions = new Dictionary<string, string>();
            initOptions.Add("EPSecPort", epsecConfig.Port);
            initOptions.Add("EPSecWritablePath", epsecConfig.TempPath);
            initOptions.Add("VendorID", epsecConfig.VendorID);
            initOptions.Add("EPSecWorkerThreads", epsecConfig.NumThreads);
            initOptions.Add("EPSecMaxEventsVM", epsecConfig.MaxEvents);
            initOptions.Add("EPSecInterfaceName", epsecConfig.Interface);
            // Both arrays are one longer than the options, which leaves the last slot null. Keys
            // and values are copied in the dictionary's matching enumeration order, so index i
            // pairs them.
            string[] initKeys = new string[initOptions.Keys.Count + 1];
            string[] initValues = new string[initOptions.Keys.Count + 1];
            initOptions.Keys.CopyTo(initKeys, 0);
            initOptions.Values.CopyTo(initValues, 0);
            uint high = 0;
            EPSecStatus status = epsec.Init(1u, initKeys, initValues, ref high);
            if(status != EPSecStatus.EPSEC_SUCCESS) {
                Log.ErrorFormat("Failed to initialize EPSec, Status: {0} / High version: {1}.", status, high);
                return false;
            }
            Log.InfoFormat("Init status: {0} / High version: {1}", status, high);

            this.guestLibrary = new GuestLibrary(epsec);
            this.handler = new InsightEPSecHandler(this.CacheServer, epsec, guestLibrary);

            status = epsec.RegisterHandlers(handler);
            if(status != EPSecStatus.EPSEC_SUCCESS) {
                Log.InfoFormat("Failed to register EPSec handlers: {0}", status);
                epsec.Shutdown();
                return false;
            }
            Log.DebugFormat("Running: \"{0}\"", this.handler);


            /* Initialize CVE API */

            this.cveHandle = this.cve.Load();
            if (this.cveHandle == null) {
                // EPSec handlers are already registered at this point, so processing is switched
                // off and EPSec shut down before reporting failure.
                this.handler.Processing = false;
                Log.Error("Failed to load the opstate API.");
                epsec.Shutdown();
                return false;
            }

            if (!this.cveHandle.Start(new OpstateRequestCallback(this.OpstateRequestCallback))) {
                this.handler.Processing = false;
                Log.Error("Failed to start the opstate API.");
                epsec.Shutdown();
                return false;
            }


            Log.Info("Started service");
            return true;
        }

        public void StopService() {
            Log.Info("Stopping service...");

            Log.Debug("Stopping CVE API.");
            // cveHandle and handler are used without checks, so this expects a StartService call
            // that got past both.
            this.cveHandle.Stop();

            Log.Debug("Stopping EPSec API.");
            this.handler.Processing = false;
            epsec.Shutdown();

            Log.Info("Stopped service");
        }


        /// <summary>
        /// Blocks the caller until SIGINT, SIGTERM or SIGUSR1 arrives, while SIGPIPE is
        /// acknowledged and ignored. A watcher thread waits on the signals and writes one byte to a
        /// pipe that the caller is blocked reading.
        /// </summary>
        public void WaitForExit() {
            UnixPipes pipe = UnixPipes.CreatePipes();
            Thread thread = new Thread(new ThreadStart(() => {
                UnixSignal[] signals = new UnixSignal[] {
                    new UnixSignal(Mono.Unix.Native.Signum.SIGINT),
                    new UnixSignal(Mono.Unix.Native.Signum.SIGTERM),
                    new UnixSignal(Mono.Unix.Native.Signum.SIGUSR1),
                    new UnixSignal(Mono.Unix.Native.Signum.SIGPIPE)
                };
                bool forever = true;
                while (forever) {
                    int index = UnixSignal.WaitAny(signals);
                    if (Mono.Unix.Native.Signum.SIGPIPE == signals[index].Signum) {
                        // Reset clears the pending count; without it WaitAny would return this
                        // signal again at once and loop.
                        signals[index].Reset();
                        Log.Debug("Received SIGPIPE and continuing.");
                    } else {
                        if (Mono.Unix.Native.Signum.SIGUSR1 == signals[index].Signum) {
                            Log.Debug("Recieved internal request to shutdown.");
                        }
                        forever = false;
                    }
                }
                pipe.Writing.WriteByte(0);
            }));
            thread.Start();

            pipe.Reading.ReadByte();
        }


        internal bool OpstateRequestCallback(ICVEHandle handle) {
            Log.Debug("Opstate request callback.");
 
            // Only guests that have a SEPClientId are reported to the console.
            var gvms = this.guestLibrary.Values.Where(x => x.SEPClientId != null);
            var cves = new List<CVE_GVM>();
            foreach (GuestVM gvm in gvms) {
                CVE_GVM cve = new CVE_GVM();
                cve.Id = gvm.SEPClientId;
                Log.DebugFormat("Client ID: {0}", cve.Id);
                cves.Add(cve);
            }

            int NumCachedItems = (int)CachePerformance.Counters.Items.Value;
            // Requests are reported as cache hits and Submits as cache misses.
            int NumCacheHits    = (int)CachePerformance.Counters.Requests.Value;
            int NumCacheMisses  = (int)CachePerformance.Counters.Submits.Value;
            int NumSIC_GVM   = cves.Count;
            CVE_GVM[] SIC_GVMList = cves.ToArray();

            Log.DebugFormat("Cache size: {0}, Cache requests: {1}, Cache submits: {2}, Number of gvms: {3}", NumCachedItems, NumCacheHits, NumCacheMisses, SIC_GVMList.Length);
            if (!handle.SetvSICOpState(NumCachedItems, NumCacheHits, NumCacheMisses, NumSIC_GVM, SIC_GVMList)) {
                Log.Error("Failed to set vSIC opstate");
                return false;
            }
            return true;
        }

    }
}
