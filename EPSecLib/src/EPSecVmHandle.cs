/*
 * Wraps a native VM handle, fetching and caching the VM id and passing a data pointer to native
 * code. A handle built from a client id gets its id from that GUID with an empty config path, so
 * Id never calls native code for it. A handle from the default constructor leaves the id null
 * until Id first reads it.
 */
using System;
using System.Text;
using CacheServerShared;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;



namespace EPSecLib
{
    public class EPSecVmHandle : Native64BitHandle<EPSecVmHandle>, IEPSecVmHandle
    {
        internal IEPSecApi epsec = EPSecApi.Instance;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // cache VM ID
        private EPSecVMId vmId;

        /// <summary>
        /// Set before the native call in Data, so it keeps the new pointer even when SetVMData
        /// fails and throws.
        /// </summary>
        private IntPtr data;

        public EPSecVmHandle()
        {
        }

        /// <summary>
        /// A guest that no host stands behind: its id comes from the client id (a GUID) and its data
        /// is kept on this object.
        /// </summary>
        public EPSecVmHandle(string clientId)
        {
            // new Guid throws if clientId is not a valid GUID string.
            vmId = new EPSecVMId { uuid = new Guid(clientId), confPath = string.Empty };
        }

        public IntPtr Data
        {
            get { return data; }
            set
            {
                data = value;
                // Non-native handles only keep the pointer locally.
                if (!IsNative)
                {
                    return;
                }
                // Failure is logged and thrown, so a caller never goes on as if the data were
                // attached.
                EPSecStatus status = EPSec.SetVMData(this, value);
                if (EPSecStatus.EPSEC_SUCCESS != status)
                {
                    Log.ErrorFormat("Failed to set VM data: {0}", status);
                    throw new Exception("Failed to set VM data: " + status);
                }
            }
        }

        public EPSecVMId Id
        {
            get
            {
                // Fetched once; a failure throws and leaves vmId null, so the next read tries
                // again.
                if (this.vmId == null)
                {
                    // check if buffer size is unknown
                    uint bufferSize = 0;
                    EPSecStatus status = EPSec.GetVMId(null, ref bufferSize);
                    if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
                    {
                        // allocate buffer and retrieve value
                        byte[] data = new byte[bufferSize];
                        status = EPSec.GetVMId(data, ref bufferSize);
                        if (EPSecStatus.EPSEC_SUCCESS == status)
                        {
                            // The buffer holds UUID_BYTES_COUNT bytes of UUID followed by a UTF-8
                            // config path up to bufferSize; if the UUID took 16 bytes and
                            // bufferSize were 40, the path would be 24 bytes.
                            byte[] uuidBuffer = new byte[EPSec.UUID_BYTES_COUNT];
                            int uuidIndex = uuidBuffer.Length;
                            Array.Copy(data, uuidBuffer, uuidIndex);
                            string confPath = Encoding.UTF8.GetString(data, uuidIndex, (int)bufferSize - uuidIndex);
                            vmId = new EPSecVMId();
                            vmId.uuid = Utils.GuidFromBytes(uuidBuffer);
                            vmId.confPath = confPath;
                        }
                    }
                    // Covers a failure in either call; if the first call returns success, nothing
                    // is parsed and vmId is returned still null.
                    if (EPSecStatus.EPSEC_SUCCESS != status)
                    {
                        Log.ErrorFormat("Failed to get VM ID: {0}", status);
                        throw new Exception("Failed to get VM ID: " + status);
                    }
                }
                return this.vmId;
            }
        }
    }
}
