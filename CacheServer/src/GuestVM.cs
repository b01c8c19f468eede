using System;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;

namespace CacheServer
{
    /// <summary>
    /// A managed .NET object representing a Guest VM.
    /// This object is used by the native EPSec code to keep
    /// track of the guest it is handling.
    /// </summary>
    public class GuestVM : IDisposable,
                           CacheEntry.IVoter,
                           IEquatable<CacheEntry.IVoter>
    {
        /// <summary>
        /// The EPSec VM Id that had been assigned or is in use by EPSec for this VM.
        /// </summary>
        private EPSecLib.EPSecVMId id;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Object Monitor
        /// </summary>
        private object monitor = new object();

        /// <summary>
        /// Number of EPSec Timer events seen on this guest.
        /// </summary>
        private int timerEventsCount;

        /// <summary>
        /// Number of EPSec Timer events seen on this guest.
        /// </summary>
        public int TimerEventsCount
        {
            // Values used by InsightEPSecHandler: -2 means a guest context was seen, -1 means the
            // warning was already given, and 0 to 5 counts timer events toward the warning.
            get
            {
                lock (monitor)
                {
                    return timerEventsCount;
                }
            }

            set
            {
                lock (monitor)
                {
                    timerEventsCount = value;
                }
            }
        }

        /// <summary>
        /// The host wide unique key for instances of this object.
        /// This attribute value is derived from the VMware supplied guest VM uuid + ConfigPath
        /// properties.
        /// </summary>
        private string key;

        /// <summary>
        /// GCHandle for this object. This handle is stored in the VMware EPSec callback
        /// for the guest VM so the guest VM object can easily be retrieved later.
        /// </summary>
        private GCHandle gcHandle;

        /// <summary>
        /// The hash code of the unique key for this object for the purpose
        /// of equality comparison speed optimization.
        /// </summary>
        private int hashCode;

        /// <summary>
        /// The unique GUID assigned to the VM.
        /// </summary>
        public Guid Guid
        {
            get { return id.uuid; }
        }

        /// <summary>
        /// The (remote) path to the guest VM object on the host.
        /// </summary>
        public string Path
        {
            get { return id.confPath; }
        }

        /// <summary>
        /// The host wide unique identifier of this guest.
        /// </summary>
        public string Key
        {
            get { return key; }
        }

        private string sepClientId;

        public string SEPClientId {
            get
            {
                lock (monitor)
                {
                    return sepClientId;
                }
            }
            set
            {
                lock (monitor)
                {
                    sepClientId = value;
                }
            }
        }

        /// <summary>
        /// Create a new VM Guest instance. The instance is expected to be
        /// hold by EPSec's data object.
        /// 
        /// This constructor will allocate a GCHandle which should be freed
        /// either in Dispose() or in the finalizer. Both methods have the guard
        /// against double freeing.
        /// </summary>
        /// <param name="id">VMware supplied VM Id</param>
        public GuestVM(EPSecLib.EPSecVMId id)
        {
            this.id = id;
            // The uuid in "B" form has 38 characters including braces and hyphens. So the key
            // length is 38 plus the config path length, with the path appended directly after the
            // closing brace.
            this.key = String.Concat(this.id.uuid.ToString("B"),
                                     this.id.confPath);

            // create the GCHandle so the object can be stored in the native EPSec VM object
            gcHandle = GCHandle.Alloc(this);
            // The Normal handle allocated above keeps this object reachable until Dispose frees
            // it. The key never changes after construction, so its hash code is computed once
            // here.
            hashCode = key.GetHashCode();

            // A new guest starts with both flags set. Its first timer event therefore sets the
            // cache maximum to zero and purges the cache.
            this.PurgeTheEPSecCache = true;
            this.ZeroSizedEPSecCache = true;

            Log.DebugFormat("New guest: {0}", this);
        }

        /// <summary>
        /// An indicator to the EPSec handler that our cache was zeroed and we should
        /// purge the guest's EPSec cache from the next timer event handler call.
        /// </summary>
        public bool PurgeTheEPSecCache { get; set; }

        /// <summary>
        /// An indicator to the EPSec handler that the guest's EPSec cache should be
        /// set to a maximum size of zero before purging it.
        /// </summary>
        public bool ZeroSizedEPSecCache { get; set; }

        /// <summary>
        /// Marshal a .NET managed GuestVM object into its native EPSec data object.
        /// 
        /// This is to be used to store the managed object in the native EPSec VM object.
        /// </summary>
        public static explicit operator IntPtr (GuestVM guest)
        {
            lock (guest.monitor)
            {
                // The returned pointer only resolves while the handle is allocated.
                return GCHandle.ToIntPtr(guest.gcHandle);
            }
        }

        /// <summary>
        /// Unmarshal a native EPSec VM object data object back into its .NET managed GuestVM object.
        /// 
        /// This is needed to retrieve a managed .NET object stored in the native code.
        /// </summary>
        /// <param name="data">The data object (eventReceiverData) from the native code</param>
        public static explicit operator GuestVM(IntPtr data)
        {
            // data must come from the IntPtr conversion above while the handle is still allocated.
            // IntPtr.Zero makes FromIntPtr throw InvalidOperationException.
            return (GuestVM) GCHandle.FromIntPtr(data).Target;
        }

        /// <summary>
        /// Destructor. 
        /// </summary>
        ~GuestVM()
        {
            // While the handle is allocated, the object stays reachable. Normally Dispose has
            // already freed the handle by the time this runs.
            this.Dispose();
        }

        /// <summary>
        /// IDisposable-pattern: Dispose of this object.
        /// 
        /// This method does nothing but to free the GCHandle needed for
        /// storing the object in the EPSec native code. The said native
        /// code should not reference this object outside of the EPSec
        /// event handler calls.
        /// </summary>
        public void Dispose()
        {
            lock (monitor)
            {
                // Checking IsAllocated under the lock makes repeated Dispose calls a no-op.
                if (gcHandle.IsAllocated)
                {
                    gcHandle.Free();
                }
            }
        }

        /// <summary>
        /// String representation of the current GuestVM instance.
        /// </summary>
        /// <returns>The unique key of the guest.</returns>
        public override string ToString ()
        {
            return this.Key;
        }

        /// <summary>
        /// Test equality against another GueestVM instance or any object.
        /// </summary>
        /// <param name="obj">The object to compare to this GuestVM instance.</param>
        public override bool Equals (object obj)
        {
            // The runtime types must match exactly, so a subclass instance never equals a GuestVM.
            return (null != obj) &&
                   (GetType() == obj.GetType()) &&
                   (this == (GuestVM)obj);
        }

        /// <summary>
        /// Test equality against another GueestVM instance.
        /// </summary>
        /// <param name="that">The other GuestVM instance to compare to this one.</param>
        public bool Equals (CacheEntry.IVoter that)
        {
            return this == ((GuestVM)that);
        }

        /// <summary>
        /// Indicator whether this guest s hould warn when EPSec extension is not loaded in the guest VM
        /// </summary>
        public bool WarnNoEPSecExtension { get; set; }

        /// <summary>
        /// GetHashCode
        /// 
        /// </summary>
        /// <returns>The hash codes hashcode.</returns>
        public override int GetHashCode()
        {
            // This is the cached hash of the key. Equal keys give equal codes, which keeps it
            // consistent with ==.
            return this.hashCode;
        }

        /// <summary>
        /// Compare two GuestVM instances for equality by checking
        /// the GuestVM.Key attribute.
        /// </summary>
        /// <param name="left">The left-hand side argument.</param>
        /// <param name="right">The right-hand side argument.</param>
        /// <returns>True when they are deemed equal, otherwise false.</returns>
        public static bool operator == (GuestVM left, GuestVM right)
        {
            // Casting to object avoids recursing into this operator. Two nulls are equal; one null
            // against a guest is not.
            if ((null == (object)left) || (null == (object)right))
            {
                return ((object)left == (object)right);
            }

            // Cheap rejects on the cached hash and the key length run before the full ordinal
            // string comparison.
            if ((left.hashCode != right.hashCode) || (left.key.Length != right.key.Length))
            {
                return false;
            }

            return left.key == right.key;
        }

        /// <summary>
        /// Compare two GuestVM instances for inequality.
        /// </summary>
        /// <param name="left">The left-hand side argument.</param>
        /// <param name="right">The right-hand side argument.</param>
        /// <returns>True when they are deemed NOT equal, otherwise false.</returns>
        public static bool operator != (GuestVM left, GuestVM right)
        {
            return !(left == right);
        }
    }
}
