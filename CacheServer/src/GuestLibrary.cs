using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using log4net;
using EPSecLib;

namespace CacheServer
{
    /// <summary>
    /// The server provided EPSec guest VM library
    /// </summary>
    public class GuestLibrary : ConcurrentDictionary<string, GuestVM>,
                                IGuestLibrary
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
            get { return GuestLibrary.log; }
            set { GuestLibrary.log = value; }
        }

        /// <summary>
        /// The EPSec Application API instance.
        /// </summary>
        EPSecLib.IEPSecApi epsec;

        /// <summary>
        /// Create a new Guest VM Library Instance.
        /// </summary>
        /// <param name="epsec">The EPSec Application API instance.</param>
        public GuestLibrary(EPSecLib.IEPSecApi epsec)
        {
            this.epsec = epsec;
        }

        /// <summary>
        /// Add a new guest to the library.
        /// </summary>
        /// <param name="vmHandle">An EPSec handle to the guest VM to add</param>
        /// <returns>The newly added guest object.</returns>
        public GuestVM Add (EPSecLib.IEPSecVmHandle vmHandle)
        {
            GuestVM guest = new GuestVM(vmHandle.Id);
            // This GCHandle pointer is what EPSec passes back as data on later callbacks for this
            // VM. It stays usable until Remove disposes the guest.
            IntPtr ptrGuest = (IntPtr)guest;

            // store the guest object in the handle for easy access
            vmHandle.Data = ptrGuest;

            // Keys are the uuid plus the config path. A second power-on with the same key
            // overwrites the stored guest instead of failing.
            bool success = this.TryAdd(guest.Key, guest);
            if (!success)
            {
                Log.ErrorFormat("The guest is already in the DB. Replacing: {0}", guest);
                this[guest.Key] = guest;
            }

            // The counter is set from the current count, so a replacing add leaves it unchanged.
            CachePerformance.Counters.Guests.Value = this.Count;
            Log.DebugFormat("Added guest: {0}", guest);

            return guest;
        }

        /// <summary>
        /// Remove the guest from the library.
        /// </summary>
        /// <param name="vmHandle">An EPSec handle to the guest VM to remove.</param>
        /// <param name="data">The guest object to remove</param>
        /// <returns>The removed guest object.</returns>
        public GuestVM Remove (EPSecLib.IEPSecVmHandle vmHandle,
                               IntPtr data)
        {
            GuestVM guest = (GuestVM)data;

            Log.DebugFormat("Removing guest: {0}", guest);

            // we no longer need this here
            vmHandle.Data = IntPtr.Zero;
            // The handle data is cleared before the GCHandle is freed. Key stays readable
            // afterwards, since Dispose only frees the handle.
            guest.Dispose();

            GuestVM guestRemoved;
            bool success = this.TryRemove(guest.Key, out guestRemoved);
            // A missing entry is only logged. The guest is still disposed and returned.
            if (!success)
            {
                Log.ErrorFormat("The guest was not found in the library: {0}", guest);
                // fall through
            }
            
            CachePerformance.Counters.Guests.Value = this.Count;
            return guest;
        }

        /// <summary>
        /// Retrieve a guest from the library.
        /// </summary>
        /// <param name="data">The guest</param>
        /// <returns>The retrieved guest or null if no such guest was found.</returns>
        public GuestVM Get (IntPtr data)
        {
            GuestVM guest = (GuestVM)data;
            // The lookup returns the library's instance for that key. After a replacing Add, that
            // can be a different object from the one behind data. With no entry the result is
            // null.
            if (this.TryGetValue(guest.Key, out guest))
            {
                return guest;
            }

            return null;
        }
    }
}
