using System;
using System.IO;
using System.Linq;

namespace CacheServerShared
{
    public static class Utils
    {
        /// <summary>
        /// The GUID's text shows the 16 bytes in the order they arrive.
        /// </summary>
        public static Guid GuidFromBytes(byte[] bytes)
        {
            return new Guid(BitConverter.ToString(bytes).Replace("-", ""));
        }

        /// <summary>
        /// Bytes of physical memory, from the MemTotal line (in kB) of /proc/meminfo.
        /// </summary>
        public static ulong GetTotalPhysicalMemory()
        {
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }
    }
}
