using System;
using System.Text;
using System.Runtime.InteropServices;
#if NET35
using System.Runtime.InteropServices.ComTypes;
#endif

namespace EPSecLib
{
    public unsafe class EPSecVMId
    {
        public Guid uuid;
        public string confPath;
    }

    unsafe class EPSec
    {
        public const int UUID_BYTES_COUNT = 16;
        public const uint EPSEC_MAX_EXT_CONTEXT = 3840u;

        public const ulong EPSEC_SECURITY_OWNER_INFORMATION = 1;
        public const ulong EPSEC_SECURITY_ACLHASH_INFORMATION = 2;
        public const ulong EPSEC_SECURITY_WRITER_INFORMATION = 4;

        public const ulong EPSEC_ODS_FLAG_SCAN_DETACHABLE_VOL = 0x1;
        public const ulong EPSEC_ODS_FLAG_ABORT_ON_RESOURCE_ERR = 0x2;
        public const ulong EPSEC_ODS_FLAG_BYPASS_CACHE = 0x4;
        public const ulong EPSEC_ODS_FLAG_SCAN_SHADOW_COPY_VOL = 0x8;

        public const ulong EPSEC_PATH_FLAG_FILE = 0x1;
        public const ulong EPSEC_PATH_FLAG_DIRECTORY = 0x2;

        public const ulong EPSEC_FILTER_RULES_OAS = 0x1;
        public const ulong EPSEC_FILTER_RULES_ODS = 0x2;

        public const ulong EPSEC_FILE_INFO_FILE_ID = 0x1;
        public const ulong EPSEC_FILE_INFO_HARD_LINK_COUNT = 0x2;

        public const string EPSEC_ODS_TARGET_PATHS_ATTR_NAME = "ODSTargetPaths";
        public const string EPSEC_ODS_SVMCONTEXT_ATTR_NAME = "SVMContext";

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct EPSecString 
        {
            public UInt32 length;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string buffer;
            public static implicit operator EPSecString(string data)
            {
                EPSecString esStr = new EPSecString();
                esStr.length = (UInt32)Encoding.Unicode.GetByteCount(data);
                esStr.buffer = data;
                return esStr;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct EPSecFilterPathRule
        {
            public EPSecString path;
            public bool recursive;
            public EPSecStatus status;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct EPSecStringAttr
        {
            public EPSecString    name;
            public EPSecString    value;
        }

        [DllImport("EPSec", EntryPoint="EPSecLibInit")]
        public static extern EPSecStatus Init(uint reqVer, string[] names, string[] values, ref uint highVer);
            
        [DllImport("EPSec", EntryPoint="EPSecRegisterHandlers")]
        public static extern EPSecStatus RegisterHandlers(EPSecFileEventHandler fileHandler, EPSecTimerEventHandler timerHandler, EPSecVMEventHandler vmHandler, EPSecErrorHandler errorHandler, EPSecPanicHandler panicHandler);

        [DllImport("EPSec", EntryPoint="EPSecSetVMData")]
        public static extern EPSecStatus SetVMData(UInt64 vmHandle, IntPtr data);

        [DllImport("EPSec", EntryPoint="EPSecGetVMId")]
        public static extern EPSecStatus GetVMId(byte[] vmId, ref uint bytesNeeded);

        [DllImport("EPSec", EntryPoint="EPSecGetLastError")]
        public static extern EPSecStatus GetLastError();

        [DllImport("EPSec", EntryPoint="EPSecFileRead")]
        public static extern Int64 FileRead(UInt64 fileHandle, byte[] buf, uint length);
        
        [DllImport("EPSec", EntryPoint="EPSecFileWrite")]
        public static extern Int64 FileWrite(UInt64 fileHandle, byte[] buf, uint length);
        
        [DllImport("EPSec", EntryPoint="EPSecFileDelete")]
        public static extern EPSecStatus FileDelete(UInt64 fileHandle);
        
        [DllImport("EPSec", EntryPoint="EPSecFileTruncate")]
        public static extern Int64 FileTruncate(UInt64 fileHandle, Int64 length);
        
        [DllImport("EPSec", EntryPoint="EPSecFileSeek")]
        public static extern Int64 FileSeek(UInt64 fileHandle, Int64 offset, EPSecSeekPos whence);
        
        [DllImport("EPSec", EntryPoint="EPSecFileStat")]
        public static extern int FileStat(UInt64 fileHandle, ref EPSecFileStatus buf);

        [DllImport("EPSec", EntryPoint="EPSecFileEventGetContext")]
        public static extern EPSecStatus FileEventGetContext(ref EPSecFileEventContext context, ref EPSecStatus contextStatus);

        [DllImport("EPSec", EntryPoint="EPSecFileEventSetContext")]
        public static extern EPSecStatus FileEventSetContext(ref EPSecFileEventContext context);

        [DllImport("EPSec", EntryPoint="EPSecFileGetBasicInfo")]
        public static extern EPSecStatus FileGetBasicInfo(UInt64 fileHandle, ref EPSecFileBasicInfo basicInfo);

        [DllImport("EPSec", EntryPoint="EPSecFileQuerySecurityInformation")]
        public static extern EPSecStatus FileQuerySecurityInformation(UInt64 fileHandle, UInt64 secInfoType,
                                                        byte[] securityInfo, ref uint securityInfoSize);
        [DllImport("EPSec", EntryPoint="EPSecFileQuerySecurityInformation")]
        public static extern EPSecStatus FileQuerySecurityInformation(UInt64 fileHandle, UInt64 secInfoType,
                                                        IntPtr securityInfo, ref uint securityInfoSize);

        [DllImport("EPSec", EntryPoint="EPSecFileGetName")]
        public static extern EPSecStatus FileGetName(UInt64 fileHandle, byte[] name, ref uint bytesNeeded);

        [DllImport("EPSec", EntryPoint="EPSecFileGetVolumeProperties")]
        public static extern EPSecStatus FileGetVolumeProperties(UInt64 fileHandle, byte[] volumeProperties, ref uint bytesNeeded);

        [DllImport("EPSec", EntryPoint="EPSecFileGetDOSDeviceNames")]
        public static extern EPSecStatus FileGetDOSDeviceNames(UInt64 fileHandle, ref uint numNames, byte[] names, ref uint bytesNeeded);

        [DllImport("EPSec", EntryPoint="EPSecFileQueryFileInformation")]
        public static extern EPSecStatus FileQueryFileInformation(UInt64 fileHandle, UInt64 fileInfoType, byte[] fileInfo, ref uint fileInfoSize);

        [DllImport("EPSec", EntryPoint="EPSecFileClose")]
        public static extern int FileClose(UInt64 fileHandle);

        [DllImport("EPSec", EntryPoint="EPSecFileIsODSEvent")]
        public static extern EPSecStatus FileIsODSEvent(UInt64 fileHandle, ref bool isODSEvent);

        [DllImport("EPSec", EntryPoint="EPSecKeepAlive")]
        public static extern EPSecStatus KeepAlive();

        [DllImport("EPSec", EntryPoint="EPSecSetOAMode")]
        public static extern EPSecStatus SetOAMode(EPSecOAMode mode, ref EPSecOAMode oldMode);

        [DllImport("EPSec", EntryPoint="EPSecSetOAMode")]
        public static extern EPSecStatus SetOAMode(EPSecOAMode mode, IntPtr oldMode);

        [DllImport("EPSec", EntryPoint="EPSecODSStart")]
        public static extern EPSecStatus ODSStart(UInt64 flags, uint maxPause);

        [DllImport("EPSec", EntryPoint="EPSecODSStartWithAttrs")]
        public static extern EPSecStatus ODSStartWithAttrs(UInt64 flags, uint maxPause, UInt16 numAttrs, EPSecStringAttr[] attrs);

        [DllImport("EPSec", EntryPoint="EPSecODSPause")]
        public static extern EPSecStatus ODSPause();

        [DllImport("EPSec", EntryPoint="EPSecODSResume")]
        public static extern EPSecStatus ODSResume();

        [DllImport("EPSec", EntryPoint="EPSecODSTerminate")]
        public static extern EPSecStatus ODSTerminate();

        [DllImport("EPSec", EntryPoint="EPSecODSQueryState")]
        public static extern EPSecStatus ODSQueryState(ref EPSecODSStat odsStat);

        [DllImport("EPSec", EntryPoint="EPSecODSQueryAttrs")]
        public static extern EPSecStatus ODSQueryAttrs(ref UInt16 numAttrs, byte[] attrs, ref uint bytesNeeded);

        [DllImport("EPSec", EntryPoint="EPSecSetFilterRulesEx")]
        public static extern EPSecStatus SetFilterRulesEx(uint subsystemMask, bool excludeExtensions, 
                                                        UInt16 numExtensions, EPSecString [] extensions,
                                                        UInt16 numPaths, [In, Out] EPSecFilterPathRule [] paths, 
                                                        ref UInt16 numPathsApplied,
                                                        ref uint filterRulesId,
                                                        uint timeoutMs);

        [DllImport("EPSec", EntryPoint="EPSecSetFilterRules")]
        public static extern EPSecStatus SetFilterRules(bool excludeExtensions, 
                                                        UInt16 numExtensions, EPSecString [] extensions,
                                                        UInt16 numPaths, [In, Out] EPSecFilterPathRule [] paths, 
                                                        ref UInt16 numPathsApplied,
                                                        uint timeoutMs);

        [DllImport("EPSec", EntryPoint="EPSecGuestCachePurge")]
        public static extern EPSecStatus GuestCachePurge();

        [DllImport("EPSec", EntryPoint="EPSecGuestCacheSetMaxSize")]
        public static extern EPSecStatus GuestCacheSetMaxSize(uint size, ref uint prevSize);

        [DllImport("EPSec", EntryPoint="EPSecGuestCacheSetMaxSize")]
        public static extern EPSecStatus GuestCacheSetMaxSize(uint size, IntPtr prevSize);

    }
}
