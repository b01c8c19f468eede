/*
 * Wraps a native file-event handle so callers can read the file's full path, its ODS flag, its
 * volume properties and its DOS device names. Each native query uses two calls: one with a null
 * buffer to learn the size, then one with a byte array of that size, whose bytes are then parsed
 * here by offset. Name joins the volume name from GetVolumeProperties with the guest-relative name
 * from GetName and caches the result. When IsNative is false, the handle stands for an event with
 * no host, and ContextIn and ContextOut carry its data instead.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using CacheServerShared;
using EPSecLib.Windows.WDK;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace EPSecLib
{
    public class EPSecFileHandle : Native64BitHandle<EPSecFileHandle>, IEPSecFileHandle, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The guest context of a file event that no host stands behind.
        /// </summary>
        public EPSecFileEventContext ContextIn { get; set; }

        /// <summary>
        /// The response set on a file event that no host stands behind.
        /// </summary>
        public object ContextOut { get; set; }

        /// <summary>
        /// ContextIn.ptr must come from Marshal.AllocHGlobal; after freeing it, ContextIn is
        /// replaced with a fresh context so the freed pointer is no longer held here.
        /// </summary>
        public void Dispose()
        {
            if (ContextIn.ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ContextIn.ptr);
                ContextIn = new EPSecFileEventContext();
            }
        }

        /// <summary>
        /// Holds the full path once built; for a non-native handle the getter returns it as it
        /// stands.
        /// </summary>
        private string name;
        public string Name {
            get
            {
                if (!IsNative)
                {
                    return this.name;
                }
                // Built once; a failure returns null without caching, so the next read repeats
                // both native calls.
                if (this.name == null)
                {
                    EPSecStatus status = EPSecStatus.EPSEC_SUCCESS;
                    string epSecName = null;
                    status = this.GetName(ref epSecName);
                    if (EPSecStatus.EPSEC_SUCCESS != status || epSecName == null)
                    {
                        Log.ErrorFormat("Unable to get file name: {0}", status);
                        return null;
                    }
                    // The volume name is the prefix of the path: a volume name of
                    // \Device\HarddiskVolume2 and a file name of \Windows\a.txt give
                    // \Device\HarddiskVolume2\Windows\a.txt.
                    EPSecVolumeProperties volumeProperties = new EPSecVolumeProperties();
                    status = this.GetVolumeProperties(ref volumeProperties);
                    if (EPSecStatus.EPSEC_SUCCESS != status)
                    {
                        Log.ErrorFormat("Error retrieving volume properties: {0}", status);
                        return null;
                    }
                    // Fixup: on the guest side this name is missing the "full" volume name, so we add it here
                    this.name = volumeProperties.osProp.win.name + epSecName;
                }
                return this.name;
            }
        }
        public bool IsODSEvent
        {
            get
            {
                bool isOds = false;
                // Non-native events report false without calling native code; unlike Name, a
                // native failure here throws instead of returning null.
                if (!IsNative)
                {
                    return isOds;
                }

                EPSecStatus status = EPSec.FileIsODSEvent(this, ref isOds);
                if (EPSecStatus.EPSEC_SUCCESS != status)
                {
                    Log.ErrorFormat("Error retrieving ODS status: {0}", status);
                    throw new Exception("Error retrieving ODS status: " + status);
                }
                return isOds;
            }
        }
        /// <summary>
        /// The first call passes a null buffer and expects EPSEC_ERROR_BUFFER_TOO_SMALL with the
        /// needed size; any other status, success included, is returned as is and fileName is left
        /// unchanged.
        /// </summary>
        public EPSecStatus GetName(ref string fileName)
        {
            uint bufferSize = 0;
            EPSecStatus status = EPSec.FileGetName(this, null, ref bufferSize);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                byte[] data = new byte[bufferSize];
                status = EPSec.FileGetName(this, data, ref bufferSize);
                if (EPSecStatus.EPSEC_SUCCESS == status)
                {
                    // The buffer starts with a native EPSecString header and the UTF-16 text runs
                    // to the end of the array; if the header were 16 bytes, a 40-byte buffer would
                    // give 24 bytes, or 12 characters.
                    int sizeofEPSecString = Marshal.SizeOf(typeof(EPSec.EPSecString));
                    int nameLength = data.Length - sizeofEPSecString;
                    fileName = Encoding.Unicode.GetString(data, sizeofEPSecString, nameLength);
                }
            }
            return status;
        }

        /// <summary>
        /// The first 4 bytes name the guest OS; only Windows is parsed, and any other OS turns
        /// success into EPSEC_ERROR_UNSUCCESSFUL with volumeProperties left unchanged.
        /// </summary>
        public EPSecStatus GetVolumeProperties(ref EPSecVolumeProperties volumeProperties)
        {
            uint bufferSize = 0;
            EPSecStatus status = EPSec.FileGetVolumeProperties(this, null, ref bufferSize);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                byte[] data = new byte[bufferSize];
                status = EPSec.FileGetVolumeProperties(this, data, ref bufferSize);
                if (EPSecStatus.EPSEC_SUCCESS == status)
                {
                    EPSecOS guestOS = (EPSecOS) BitConverter.ToInt32(data,0);
                    switch (guestOS)
                    {
                        case EPSecOS.EPSEC_OS_WINDOWS:
                            {
                                FileGetVolumeProperties_Windows(data, ref volumeProperties);
                            }
                            break;

                        default:
                            Log.Info("Unknown OS!");
                            status = EPSecStatus.EPSEC_ERROR_UNSUCCESSFUL;
                            break;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Reads a fixed layout from the start of the buffer; the sizes of the pointer-sized field
        /// and of the payload depend on whether the process is 32- or 64-bit.
        /// </summary>
        private void FileGetVolumeProperties_Windows(byte[] data, ref EPSecVolumeProperties volumeProperties)
        {
            int epSecDataOffset = 0;
            int sz_void_p = Marshal.SizeOf(typeof(IntPtr));

            volumeProperties.guestOS = (EPSecOS)BitConverter.ToInt32(data, epSecDataOffset);
            // Each inline assignment adds the size of the previous field before reading: guest OS
            // at 0, file system type at 4, device type at 12, characteristics at 20, serial number
            // at 28, then the string length at 32.
            volumeProperties.osProp.win.fsType = (FLT_FILESYSTEM_TYPE)BitConverter.ToUInt64(data, epSecDataOffset = epSecDataOffset + 4);
            volumeProperties.osProp.win.devType = (DEVICE_TYPE)BitConverter.ToUInt64(data, epSecDataOffset = epSecDataOffset + 8);
            volumeProperties.osProp.win.devCharacteristics = BitConverter.ToUInt64(data, epSecDataOffset = epSecDataOffset + 8);
            volumeProperties.osProp.win.volumeSerialNumber = BitConverter.ToUInt32(data, epSecDataOffset = epSecDataOffset + 8);

            // string len
            uint dataCount = BitConverter.ToUInt32(data, epSecDataOffset = epSecDataOffset + 4);
            
            // reserved
            if (4 != sz_void_p)
            {
                // The pointer-sized field starts at offset 36, so the name begins at 36 + 8 = 44
                // in a 64-bit process and at 40 in a 32-bit one; dataCount is passed as a byte
                // count, so 20 bytes decode to 10 characters.
                UInt64 reserved = BitConverter.ToUInt64(data, epSecDataOffset = epSecDataOffset + 4);
            }
            else
            {
                UInt32 reserved = BitConverter.ToUInt32(data, epSecDataOffset = epSecDataOffset +4);
            }

            // payload
            volumeProperties.osProp.win.name = Encoding.Unicode.GetString(data, epSecDataOffset + sz_void_p, (int)dataCount);
        }

        /// <summary>
        /// Same two-call pattern; native code also reports how many names there are, and the buffer
        /// is read as an array of that many EPSecString entries from offset 0, with deviceNames
        /// left unchanged on failure.
        /// </summary>
        public EPSecStatus GetDOSDeviceNames(ref string[] deviceNames)
        {
            uint numberOfNames = 0;
            uint bufferSize = 0;
            EPSecStatus status = EPSec.FileGetDOSDeviceNames(this, ref numberOfNames, null, ref bufferSize);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                byte[] data = new byte[bufferSize];
                status = EPSec.FileGetDOSDeviceNames(this, ref numberOfNames, data, ref bufferSize);
                if (EPSecStatus.EPSEC_SUCCESS == status)
                {
                    deviceNames = EPSecApi.StringsFromEPSecStringArray(data, 0, (int)numberOfNames);
                }
            }
            return status;
        }
    }
}
