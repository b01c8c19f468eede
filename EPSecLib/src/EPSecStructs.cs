/*
 * Interop layouts with one-byte packing, so fields sit back to back with no padding; the owner and
 * writer records are instead filled by hand from raw buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace EPSecLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileBasicInfo
    {
        public UInt64 creationTime;
        public UInt64 modifiedTime;
        public UInt64 lastAccessTime;
        public UInt32 fileAttributes;
    }

    /// <summary>
    /// FileEventSetContext fills this with an HGlobal buffer sized by Marshal.SizeOf of the context
    /// type and frees it as soon as the native call returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileEventContext
    {
        public UInt32 length;

        /// <summary>
        /// With one-byte packing this pointer sits at offset 4, right after length.
        /// </summary>
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr ptr;
    }

    /// <summary>
    /// Built from a buffer of two UInt16 byte lengths followed by UTF-16 text; with ownerLength 10
    /// the owner is bytes 4 to 13 and the group starts at byte 14.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileOwnerInfo
    {
        public String ownerSid;
        public String groupSid;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileStatus
    {
        public UInt64 fileHandle;
        public UInt64 fileSize;
    }

    /// <summary>
    /// Parsed from a UInt32 pid, a UInt16 sid length and a UInt16 name length, so the sid text
    /// starts at byte 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileWriterInfo
    {
        public UInt32 pid;
        public String sid;
        public String imageName;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecODSStat
    {
        public UInt64 flags;
        public UInt32 maxPause;
        public UInt32 timeToAutoFinish;
        public UInt64 scanned;
        public UInt64 lowResourceSkipped;
        public UInt64 aclSkipped;
        public UInt64 sharingSkipped;
        public UInt64 otherSkipped;
        public EPSecODSState state;
        public UInt32 elapsedTime;
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct EPSecOSPropUnion
    {
        [FieldOffset(0)]
        public EPSecWindowsVolumeProperties win;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecVolumeProperties
    {
        public EPSecOS guestOS;
        public EPSecOSPropUnion osProp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecWindowsVolumeProperties
    {
        public EPSecLib.Windows.WDK.FLT_FILESYSTEM_TYPE fsType;
        public EPSecLib.Windows.WDK.DEVICE_TYPE devType;
        public UInt64 devCharacteristics;
        public UInt32 volumeSerialNumber;
        public String name;
    }
}
