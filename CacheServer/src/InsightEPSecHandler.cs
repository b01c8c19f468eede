using System;
using System.Collections.Generic;
using log4net;

namespace CacheServer
{
    /// <summary>
    /// Callback handler for VMware EPSec. This class is passed along to VMware's EPSec
    /// during initialization.
    /// </summary>
    public class InsightEPSecHandler : EPSecLib.IEPSecHandler
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Logger
        /// </summary>
        internal static ILog Log
        {
            get { return InsightEPSecHandler.log; }
            set { InsightEPSecHandler.log = value; }
        }

        /// <summary>
        /// With the counter starting at 0, the warning fires on the sixth timer event that finds
        /// WarnNoEPSecExtension set. The first five raise the count from 0 to 5, and the sixth sees
        /// 5.
        /// </summary>
        private const int NumberOfTimerEventsToWaitForEPSecExtensionWarning = 5;

        /// <summary>
        /// The guest VM library
        /// </summary>
        private IGuestLibrary library;

        /// <summary>
        /// The shared insight cache
        /// </summary>
        private ICacheServer cache;

        /// <summary>
        /// The EPSec API instance.
        /// </summary>
        private EPSecLib.IEPSecApi epsec;

        /// <summary>
        /// The request context parser.
        /// </summary>
        private GuestContextHandler guestContextParser = new GuestContextHandler();

        /// <summary>
        /// The EPSec API instance.
        /// </summary>
        private EPSecLib.IEPSecApi EPSec
        {
            get { return this.epsec; }
        }

        /// <summary>
        /// Processing flag. Indicates whether the handler is allowed to use the EPSec instance for making
        /// calls to the EPSec library or not
        /// </summary>
        volatile private bool processing = true;

        /// <summary>
        /// Processing flag. Indicates whether the handler is allowed to use the EPSec instance for making
        /// calls to the EPSec library or not
        /// </summary>
        public bool Processing
        {
            get { return this.processing; }
            set { this.processing = value;  }            
        }

        /// <summary>
        /// Create a new EPSec callback handler.
        /// </summary>
        /// <param name="cache">The shared insight cache.</param>
        /// <param name="epsec">The EPSec API instance.</param>
        /// <param name="library">The library instance to use for storing the guest VM's.</param>
        public InsightEPSecHandler(ICacheServer cache, EPSecLib.IEPSecApi epsec, IGuestLibrary library)
        {
            this.cache = cache;
            this.epsec = epsec;
            this.library = library;
        }

        /// <summary>
        /// Represent ourself as a human readable string :)
        /// </summary>
        /// <returns>The display name of the handler.</returns>
        public override string ToString ()
        {
            return "vShield Shared Insight Cache";
        }

        /// <summary>
        /// Handle EPSec Timer events.
        /// </summary>
        /// <param name="data">The .NET object associated with the guest.</param>
        public void EPSecTimerEventHandler (IntPtr data)
        {
            // Every callback checks Processing first. When it is false, no EPSec call is made, and
            // file events answer ALLOW.
            if (false == Processing)
            {
                // nothing else to do
                return;
            }

            EPSecLib.EPSecStatus status = new EPSecLib.EPSecStatus();
            // data is the GCHandle pointer that GuestLibrary.Add stored on the VM handle.
            GuestVM guest = (GuestVM)data;

            Log.DebugFormat("Timer Event: {0}", guest);

            // The counter only advances from 0 up to 5. At 5 it warns once and drops to -1. A
            // value of -2 is left alone here, because the file handler turns it into 5 when a null
            // context follows.
            if (guest.WarnNoEPSecExtension) {
                    if (guest.TimerEventsCount == InsightEPSecHandler.NumberOfTimerEventsToWaitForEPSecExtensionWarning)
                    {
                        InsightEPSecHandler.Log.WarnFormat("Null file context(s) seen. Most likely the extension for guest {0} is not installed or not running.", guest);
                        // -1 stops both the warning and the counting until a guest context arrives
                        // and sets -2.
                        guest.TimerEventsCount = -1; // don't repeat the warning
                    }
                    else if (guest.TimerEventsCount > -1)
                    {
                        guest.TimerEventsCount++;
                    }
            }

            // The flag is cleared only after a successful purge, so a failed purge is retried on
            // the next timer event.
            if (guest.PurgeTheEPSecCache)
            {
                // Set this so a zero sized cache doesn't grow.
                if (guest.ZeroSizedEPSecCache)
                {
                    // While the purge flag stays set, the zero maximum is applied on every
                    // attempt. A failure here is logged, but the purge still runs.
                    uint oldsize = 0;
                    status = EPSec.GuestCacheSetMaxSize(0, ref oldsize);
                    if (EPSecLib.EPSecStatus.EPSEC_SUCCESS == status)
                    {
                        Log.InfoFormat("Set cache size to zero. The previous cache size was {0}.", oldsize);
                    }
                    else
                    {
                        Log.ErrorFormat("Failed to set max EPSec cache size to zero for guest{0}: {1}", guest, status);
                    }
                }

                status = EPSec.GuestCachePurge();
                if (EPSecLib.EPSecStatus.EPSEC_SUCCESS == status)
                {
                    Log.Info("Purged the EPSec guest cache.");
                    guest.PurgeTheEPSecCache = false;
                }
                else
                {
                    Log.ErrorFormat("Purge failed for guest {0}: {1}", guest, status);
                }
            }
        }

        /// <summary>
        /// Handle VM Events.
        /// 
        /// These events occur when a guest VM is powered on or off.
        /// </summary>
        /// <param name="eventType">The type of the event</param>
        /// <param name="vmHandle">The guest for which the event occured</param>
        /// <param name="data">The .NET object associated with the data.</param>
        public void EPSecVMEventHandler (EPSecLib.EPSecVMEventType eventType,
                                         EPSecLib.IEPSecVmHandle vmHandle,
                                         IntPtr data)
        {
            if (false == Processing)
            {
                // nothing else to do
                return;
            }

            GuestVM guest = null;
            string state = null;
            
            // Event types other than ON and OFF leave guest null and log nothing.
            switch (eventType)
            {
                case EPSecLib.EPSecVMEventType.EPSEC_VM_EVENT_POWER_ON:
                    guest = this.library.Add(vmHandle);
                    state = "on";
                    break;

                case EPSecLib.EPSecVMEventType.EPSEC_VM_EVENT_POWER_OFF:
                    // For OFF, data is the pointer that was stored at power-on.
                    guest = this.library.Remove(vmHandle, data);
                    state = "off";
                    break;
            }

            // don't bother logging this to the performance counters
            // as it is too rare for a single VM to change power state
            // except for perhaps killall events where the logging should be
            // turned off anyways.
            if (null != guest)
            {                   
                Log.InfoFormat ("VM (power-{0}): {1}{2}", state, guest.Guid.ToString("B"), guest.Path);
            }
        }

        /// <summary>
        /// Handle EPSec errors
        /// </summary>
        /// <param name="error">The EPSec error received</param>
        public void EPSecErrorHandler (EPSecLib.EPSecStatus error)
        {
            if (false == Processing)
            {
                // nothing else to do
                return;
            }

            Log.WarnFormat ("EPSec error handler called: {0}", error);
            return;
        }

        /// <summary>
        /// Handle EPSec Panics.
        /// </summary>
        public void EPSecPanicHandler ()
        {
            if (false == Processing)
            {
                // nothing else to do
                return;
            }

            Log.Fatal ("VMware EPSec PanicHandler called. This application will now exit!!!");
            // Signals SIGUSR1 to this process, then blocks this EPSec thread on a local event that
            // nothing else can set. The panic callback therefore never returns.
            Mono.Unix.UnixProcess.GetCurrentProcess().Signal(Mono.Unix.Native.Signum.SIGUSR1);
            System.Threading.AutoResetEvent eventhandle = new System.Threading.AutoResetEvent(false);
            eventhandle.WaitOne();
        }

        /// <summary>
        /// Handle EPSec File Events.
        /// </summary>
        /// <param name="eventType">The type of the event</param>
        /// <param name="fileHandle">Pointer to the EPSec opaque object that represents the file associated with the event.</param>
        /// <param name="data">The .NET object associated with the data.</param>
        public EPSecLib.EPSecFileAction  EPSecFileEventHandler (EPSecLib.EPSecFileEventType eventType,
                                                                EPSecLib.IEPSecFileHandle fileHandle,
                                                                IntPtr data)
        {
            if (false == Processing)
            {
                // nothing else to do
                return EPSecLib.EPSecFileAction.EPSEC_ALLOW;
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat ("File: {0}", fileHandle.Name);
            }

            EPSecLib.EPSecStatus status = new EPSecLib.EPSecStatus();
            GuestVM guest = (GuestVM)data;

            Log.DebugFormat("File event: {0}", eventType);

            // On-demand scan events are answered ALLOW without reading any context.
            if (fileHandle.IsODSEvent)
            {
                InsightEPSecHandler.Log.ErrorFormat("On Demand Scan event received. This should not happen. File: {0}", fileHandle.Name);
                return EPSecLib.EPSecFileAction.EPSEC_ALLOW;
            }

            object context = EPSec.FileEventGetContext(fileHandle, this.guestContextParser);
            // A null context marks the guest as lacking the extension. If a context had been seen
            // before (-2), the count jumps to 5, so the next timer event warns.
            if (context == null) {
                guest.WarnNoEPSecExtension = true;
                if (guest.TimerEventsCount == -2)
                    guest.TimerEventsCount = NumberOfTimerEventsToWaitForEPSecExtensionWarning; // so we get a warning soon.
                return EPSecLib.EPSecFileAction.EPSEC_ALLOW;
            }
            else
            {
                guest.WarnNoEPSecExtension = false;
                // -2 disables the counting in the timer handler until a null context shows up
                // again.
                guest.TimerEventsCount = -2; // no need to warn about the lack of an extension for this guest.
            }

            // A request that fails to parse, such as with a DefinitionParseException, is logged
            // and gets no response.
            object response = null;
            try
            {
                response = guestContextParser.ProcessRequest(guest, cache, library, context);
            }
            catch (CacheServerException e)
            {
                InsightEPSecHandler.Log.ErrorFormat("Unable to process the context of file {0} - {1}", fileHandle.Name, e.Message);
            }
            if (response != null)
            {
                // The response is written back with its runtime type. A failure is logged, and the
                // file is still allowed.
                status = EPSec.FileEventSetContext(fileHandle, response, response.GetType());
                if (status != EPSecLib.EPSecStatus.EPSEC_SUCCESS)
                {
                    InsightEPSecHandler.Log.ErrorFormat("Unable to set context on file {0} - {1}", fileHandle.Name, status);
                }
            }

            // Every path in this handler answers ALLOW. The cache outcome reaches the guest only
            // through the context response.
            return EPSecLib.EPSecFileAction.EPSEC_ALLOW;
        }
    }
}
