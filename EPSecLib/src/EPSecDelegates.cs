/*
 * Native callback signatures; EPSecApi keeps one static delegate of each and catches every
 * exception in its wrappers before control returns to native code.
 */
using System;

namespace EPSecLib
{
    internal delegate EPSecFileAction EPSecFileEventHandler(EPSecFileEventType eventType, UInt64 fileHandle, IntPtr data);

    internal delegate void EPSecTimerEventHandler(IntPtr data);

    internal delegate void EPSecVMEventHandler(EPSecVMEventType eventType, UInt64 vmHandle, IntPtr data);

    internal delegate void EPSecErrorHandler(EPSecStatus error);

    internal delegate void EPSecPanicHandler();
}
