/*
 * Defines the cache server's guest wire protocol: enums and structs with sequential, packed layout
 * that are marshalled byte for byte, plus a heartbeat reply that reports this host's public
 * address. The static constructor resolves the host's own addresses through DNS once.
 * ProcessIPAddresses then keeps the first address that is neither loopback nor private, as long as
 * it is IPv4 or non-link-local IPv6. The private prefix is read lazily from configuration the
 * first time that filter needs it. MakeHeartbeatResponse copies whichever address was chosen into
 * a fixed 16-byte field.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

using log4net;

namespace CacheServer
{
    public class GuestProtocol
    {
        static GuestProtocol()
        {
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // Both fields are reset before the scan, so the prefix is loaded from configuration
            // during this first pass.
            publicAddress = null;
            privateIPPrefix = null;
            // If the DNS lookup throws here, type initialization fails and every later use of
            // GuestProtocol throws TypeInitializationException.
            IPHostEntry hostInfo = Dns.GetHostEntry(Dns.GetHostName());
            ProcessIPAddresses(hostInfo.AddressList);
        }

        internal static IPAddress PublicAddress
        {
            get { return publicAddress; }
            set { publicAddress = value; }
        }

        internal static string PrivateIpPrefix
        {
            get
            {
                // The prefix is fetched once and cached; later reads reuse the stored string.
                if (null == privateIPPrefix)
                {
                    privateIPPrefix = CacheConfigurationSection.Get(null).EPSec.IPPrefix;
                }

                return privateIPPrefix;
            }
        }

        public static HeartbeatResponse MakeHeartbeatResponse()
        {
            Log.Debug("Making heartbeat response.");
            HeartbeatResponse response = new HeartbeatResponse();
            response.TypeInfo = new ContextMessage();
            response.TypeInfo.ProtocolVersion = ProtocolVersion;
            response.TypeInfo.Type = ContextMessageType.HEARTBEAT_RESPONSE;
            // IPvNone stays in the reply when the scan found no public address, and the IP bytes
            // stay all zero.
            response.IPVersion = IPVersion.IPvNone;
            // The array must be exactly IPSize long to match the marshalled SizeConst. An IPv4
            // address copies 4 bytes at offset 0 and leaves the other 12 as zero, while an IPv6
            // address fills all 16.
            response.IP = new byte[IPSize];
            if (null != PublicAddress)
            {
                response.IPVersion = PublicAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPVersion.IPv6 : IPVersion.IPv4;
                PublicAddress.GetAddressBytes().CopyTo(response.IP, 0);
            }

            return response;
        }

        internal static void ProcessIPAddresses(IPAddress[] addresses)
        {
            foreach (IPAddress address in addresses)
            {
                if (IPAddress.IsLoopback(address))
                {
                    Log.DebugFormat("Loopback IP: {0}", address);
                }
                else if (address.ToString().StartsWith(PrivateIpPrefix))
                {
                    Log.InfoFormat("Private IP: {0}", address);
                }
                else
                {
                    if (AddressFamily.InterNetwork == address.AddressFamily)
                    {
                        Log.InfoFormat("Public IP(v4): {0}", address);
                        publicAddress = address;
                        // The break keeps the first public address found and ignores any that
                        // follow.
                        break;
                    }
                    else if (AddressFamily.InterNetworkV6 == address.AddressFamily && !address.IsIPv6LinkLocal)
                    {
                        Log.InfoFormat("Public IP(v6): {0}", address);
                        publicAddress = address;
                        break;
                    }
                    else
                    {
                        // Link-local IPv6 and other families land here, and the loop moves on to
                        // the next address.
                        Log.DebugFormat("Unknown IP: {0}", address);
                    }
                }
            }
        }

        public enum ContextMessageType
        {
            REQUEST = 0, //Client to guest
            REQUEST_RESPONSE = 1, //Guest to client
            SUBMIT = 2, //Client to guest
            SUBMIT_RESPONSE = 3, //Guest to client
            HEARTBEAT = 4, //Client to guest
            HEARTBEAT_RESPONSE = 5, //Guest to client
            NONE = 6, //Just header
            MAX_TYPE = 7,
        }

        public enum FileResult
        {
            UNKOWN = 0, //server vote on unkown file
            GOOD = 1, //Server has voted for file as being good
            VOTED = 2, //This is from 10.0.1 and is no longer used.
            BAD = 3 //Server has voted for file as being bad.
        }

        public enum IPVersion
        {
            IPv4 = 0,
            IPv6 = 1,
            IPvNone = 2,
        }

        /// <summary>
        /// Pack = 1 removes padding, and the enum is int-sized, so ContextMessage is 1 + 4 = 5
        /// bytes on the wire.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct ContextMessage
        {
            public byte ProtocolVersion;
            public ContextMessageType Type;
        }

        /// <summary>
        /// Laid out as 5 header bytes, then 32 hash bytes, then a 7-byte version, for 44 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct HashRequest
        {
            public ContextMessage TypeInfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HashSize)]
            public byte[] Hash;

            //Keep this last to make framing the message easier.
            public PackedDefinitionVersion DefVersion;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct HashResponse
        {
            public ContextMessage TypeInfo;
            public FileResult Result;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct Heartbeat
        {
            public ContextMessage TypeInfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ClientIDSize)]
            public byte[] SEPClientID;
        }

        /// <summary>
        /// Laid out as 5 + 4 + 16 = 25 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct HeartbeatResponse
        {
            public ContextMessage TypeInfo;
            public IPVersion IPVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IPSize)]
            public byte[] IP;
        }

        /// <summary>
        /// These sizes double as SizeConst values for the marshalled arrays, so changing one
        /// changes the wire layout.
        /// </summary>
        public const byte ProtocolVersion = 1;
        public const byte HashSize = 32;
        public const byte ClientIDSize = 16;
        public const byte IPSize = 16;

        private static readonly ILog Log;
        private static IPAddress publicAddress;
        private static String privateIPPrefix;
    }
}
