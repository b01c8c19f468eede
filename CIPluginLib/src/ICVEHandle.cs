using System;

namespace CIPluginLib
{
    /// <summary>
    /// The native form receives the raw plugin pointer; the managed form receives the ICVEHandle.
    /// </summary>
    public delegate bool NativeOpstateRequestCallback(IntPtr handle);
    public delegate bool OpstateRequestCallback(ICVEHandle handle);

    public interface ICVEHandle
    {
        bool Start(OpstateRequestCallback callback);
        void Stop();
        bool SetvSICOpState(int cacheSize, int requests, int submits, int gvmCount, CVE_GVM[] gvms);
    }
}
