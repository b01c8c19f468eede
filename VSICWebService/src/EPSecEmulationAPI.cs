using System;
using System.Collections.Concurrent;
using EPSecLib;

namespace EPSecWebService
{
    /// <summary>
    /// EPSec in managed code with no host behind it: the web service's emulation routes raise the
    /// guest events on the registered handler, and file contexts travel on the file handles.
    /// </summary>
    public class EPSecEmulationAPI : IEPSecApi
    {
        public static IEPSecHandler Handler { get; private set; }

        /// <summary>
        /// The powered-on guests by client id.
        /// </summary>
        public static ConcurrentDictionary<string, EPSecVmHandle> Guests { get; } = new ConcurrentDictionary<string, EPSecVmHandle>();

        public EPSecStatus Init(UInt32 reqVer, String[] names, String[] values, ref UInt32 highVer)
        {
            highVer = reqVer;
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public EPSecStatus RegisterHandlers(IEPSecHandler handler)
        {
            Handler = handler;
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public object FileEventGetContext(IEPSecFileHandle fileHandle, EPSecApi.IContextHandler parser)
        {
            return parser.ParseContext(((EPSecFileHandle)fileHandle).ContextIn);
        }

        public EPSecStatus FileEventSetContext(IEPSecFileHandle fileHandle, object data, Type contextType)
        {
            ((EPSecFileHandle)fileHandle).ContextOut = data;
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public EPSecStatus GuestCacheSetMaxSize(uint size, ref uint prevSize)
        {
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public EPSecStatus GuestCacheSetMaxSize(uint size)
        {
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public EPSecStatus GuestCachePurge()
        {
            return EPSecStatus.EPSEC_SUCCESS;
        }

        public bool Shutdown()
        {
            return true;
        }
    }
}
