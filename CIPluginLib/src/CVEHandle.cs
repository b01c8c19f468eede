using log4net;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace CIPluginLib
{
    public class CVEHandle : CacheServerShared.NativePtr<CVEHandle>, ICVEHandle
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static ConcurrentDictionary<IntPtr, OpstateRequestCallback> callbacks = new ConcurrentDictionary<IntPtr, OpstateRequestCallback>();

        // Held here so the delegate the native library calls is never collected.
        private static readonly NativeOpstateRequestCallback nativeCallback = OpstateRequestCallback;

        public static CVEHandle Load()
        {
            return (CVEHandle)CVEPlugin.LoadPlugin();
        }

        public bool Start(OpstateRequestCallback callback)
        {
            callbacks[this] = callback;
            return CVEError.CVE_SUCCESS == CVEPlugin.SetOpStateRequestCallback(this, nativeCallback);
        }

        public void Stop()
        {
            if (IntPtr.Zero != this)
            {
                Log.Debug("Starting CVE (CI library) shutdown..");
                CVEPlugin.StartShutdown(this);
                CVEPlugin.WaitingForShutdown(this);
                Log.Debug("CVE shutdown successful!");
            }
        }

        public bool SetvSICOpState(int cacheSize, int requests, int submits, int gvmCount, CVE_GVM[] gvms)
        {
            return CVEError.CVE_SUCCESS == CVEPlugin.SetVSICOpState(this, cacheSize, requests, submits, gvmCount, gvms);
        }

        static bool OpstateRequestCallback(IntPtr handle)
        {
            return callbacks[handle].Invoke((CVEHandle)handle);
        }
    }
}
