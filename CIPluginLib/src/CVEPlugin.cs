using System;
using System.Runtime.InteropServices;

namespace CIPluginLib
{
    public enum CVEError : int
    {
        CVE_SUCCESS           = 0,
        CVE_BAD_HANDLE        = 1,
        CVE_FAILED            = 2,
    }

    public struct CVE_GVM
    {
        /// <summary>
        /// Marshalled inline as 33 characters including the terminator, so Id holds at most 32;
        /// longer values are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string Id;
    }

    public class CVEPlugin
    {
        [DllImport("sep-cve", EntryPoint = "LoadPlugin")]
        public static extern IntPtr LoadPlugin();

        [DllImport("sep-cve", EntryPoint = "PrepareDestroy")]
        public static extern CVEError StartShutdown(IntPtr handle);

        [DllImport("sep-cve", EntryPoint = "Destroy")]
        public static extern CVEError WaitingForShutdown(IntPtr handle);

        [DllImport("sep-cve", EntryPoint = "cve_SetVSICOpstate", CharSet = CharSet.Ansi)]
        public static extern CVEError SetVSICOpState
        (
            IntPtr handle,
            int cacheSize,
            int requests,
            int submits,
            int gvmCount,
            CVE_GVM[] gvms
        );

        /// <summary>
        /// Native code keeps this delegate, so the caller must hold a reference until it is no
        /// longer called, or the collector may free it.
        /// </summary>
        [DllImport("sep-cve", EntryPoint = "cve_SetOpstateRequestCallback")]
        public static extern CVEError SetOpStateRequestCallback(IntPtr handle, NativeOpstateRequestCallback callback);
    }
}
