/*
 * Contracts between the EPSec wrapper and its users: IEPSecApi is what EPSecApi implements, and
 * IEPSecHandler receives the callbacks it relays.
 */
using System;

namespace EPSecLib
{
    public interface IEPSecApi
    {
        EPSecStatus GuestCacheSetMaxSize(uint size, ref uint prevSize);
        EPSecStatus GuestCacheSetMaxSize(uint size);
        EPSecStatus GuestCachePurge();
        /// <summary>
        /// Returns null on a failed call, a missing context or a truncated one.
        /// </summary>
        object FileEventGetContext(IEPSecFileHandle fileHandle, EPSecApi.IContextHandler parser);
        /// <summary>
        /// Null data returns success without calling the native library.
        /// </summary>
        EPSecStatus FileEventSetContext(IEPSecFileHandle fileHandle, object data, Type contextType);
        EPSecStatus Init(UInt32 reqVer, String[] names, String[] values, ref UInt32 highVer);
        /// <summary>
        /// Accepted once; later calls get EPSEC_ERROR_ALREADY_SET unless the earlier native
        /// registration failed.
        /// </summary>
        EPSecStatus RegisterHandlers(IEPSecHandler handler);
        bool Shutdown();
    }

    public interface IEPSecFileHandle
    {
        String Name { get; }

        bool IsODSEvent { get; }
    }

    public interface IEPSecHandler
    {
        bool Processing { get; set; }

        EPSecFileAction EPSecFileEventHandler(EPSecFileEventType eventType, IEPSecFileHandle fileHandle, IntPtr data);

        void EPSecTimerEventHandler(IntPtr data);

        void EPSecVMEventHandler(EPSecVMEventType eventType, IEPSecVmHandle vmHandle, IntPtr data);

        void EPSecErrorHandler(EPSecStatus error);

        void EPSecPanicHandler();
    }

    public interface IEPSecVmHandle
    {
        EPSecVMId Id { get; }

        IntPtr Data { set; }
    }
}
