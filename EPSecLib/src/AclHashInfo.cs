/*
 * Describes the ACL hash record that FileQueryAclHashInformation copies out of a native buffer
 * with Marshal.PtrToStructure.
 */
using System;
using System.Runtime.InteropServices;

namespace EPSecLib
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct EPSecAclHash
    {
        /// <summary>
        /// hash covers all eight bytes, so crc and length read its first and last four.
        /// </summary>
        [FieldOffset(0)]
        public UInt64 hash;

        [FieldOffset(0)]
        public UInt32 crc;

        [FieldOffset(4)]
        public UInt32 length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EPSecFileAclHashInfo
    {
        public UInt32 flags;
        public EPSecAclHash daclHash;
        public EPSecAclHash saclHash;
    }
}
