using System;
using System.Linq;
using log4net;
using EPSecLib;

namespace CacheServer
{
    /// <summary>
    /// The server provided EPSec context parser and callback.
    /// </summary>
    public class GuestContextHandler : EPSecLib.EPSecApi.IContextHandler
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Decode a context message received from the guests into a managed .NET object.
        /// 
        /// Note: An application specific object or collection of objects needs to be returned
        /// for the application specific context information, while the EPSec related context
        /// information in the context provides all the details needed for scan/on-access response.
        /// For simplicity, in this sample application, this method parses the message for Hash
        /// requests and Heartbeats and returns a single object corresponding to the message found.
        /// </summary>
        /// <param name="context">The EPSec context provided by VMware EPSec</param>
        /// <returns>.NET managed object corresponding to the file event context</returns>
        public object ParseContext (EPSecLib.EPSecFileEventContext context)
        {
            // An empty context yields null. Otherwise the buffer is read twice from the same
            // pointer: first as the ContextMessage header to check the version and type, then as
            // the full message struct. The concrete structs are therefore read as if they begin
            // with that header.
            if (context.length > 0)
            {
                //
                // Parse the appplication specific data context to determine
                // the request
                // 
                
                GuestProtocol.ContextMessage msg = (GuestProtocol.ContextMessage)System.Runtime.InteropServices.Marshal.PtrToStructure (context.ptr, typeof (GuestProtocol.ContextMessage));
                // Only protocol version 1 is accepted. Any other version throws
                // InvalidOperationException instead of returning null.
                if (GuestProtocol.ProtocolVersion != msg.ProtocolVersion)
                {
                    throw new System.InvalidOperationException(String.Format("The protocol version does not match. received: {0} / expected: {1}", msg.ProtocolVersion, GuestProtocol.ProtocolVersion));
                }

                switch (msg.Type)
                {
                    // REQUEST and SUBMIT share the HashRequest struct. ProcessHashRequest tells
                    // them apart again by TypeInfo.Type.
                    case GuestProtocol.ContextMessageType.REQUEST:
                    case GuestProtocol.ContextMessageType.SUBMIT:
                        return (GuestProtocol.HashRequest)
                            System.Runtime.InteropServices.Marshal.PtrToStructure (context.ptr,
                                                                                   typeof (GuestProtocol.HashRequest));

                    case GuestProtocol.ContextMessageType.HEARTBEAT:
                        return (GuestProtocol.Heartbeat)
                            System.Runtime.InteropServices.Marshal.PtrToStructure (context.ptr,
                                                                                   typeof (GuestProtocol.Heartbeat));
                }
            }

            // Also reached for a version 1 message whose type is not listed above.
            return null;
        }

        /// <summary>
        /// Handle a managed .NET object received from the guests and return
        /// a response object.
        /// 
        /// Note: An application specific object or collection of objects needs to be returned
        /// for the application specific context information, while the EPSec related context
        /// information in the context provides all the details needed for scan/on-access response.
        /// For simplicity, in this sample application, this method parses the message for Hash
        /// requests and Heartbeats and returns a single object corresponding to the message found.
        ///
        /// If you wish to set no response, simply return null. For EPSec applications in VMware,
        /// typically it doesn't hurt to send a response. In this sample application, we will send
        /// replies specific to the received messages.
        /// </summary>
        /// <param name="request">The request context received from the guest.</param>
        /// <exception cref="CacheServerException">Thrown when the request is of an unknown type.</exception>
        public object ProcessRequest(GuestVM guest, ICacheServer server, IGuestLibrary library, object request)
        {
            // Dispatch is on the CLR type produced by ParseContext. Any other type is logged and
            // throws CacheServerException.
            if (request is GuestProtocol.HashRequest)
            {
                return ProcessHashRequest(guest, server, request);
            }

            if (request is GuestProtocol.Heartbeat)
            {
                return ProcessHeartbeat(guest, library, request);
            }

            string message = String.Format("EPSec file event context is unknown: {0}", request.GetType());
            Log.Error(message);
            throw new CacheServerException(message);
        }

        private object ProcessHashRequest(GuestVM guest, ICacheServer server, object request)
        {
            GuestProtocol.HashRequest hashRequest = (GuestProtocol.HashRequest)request;

            // A negative DefVersion throws DefinitionParseException here, before any response is
            // built.
            DefinitionVersion version = (DefinitionVersion) hashRequest.DefVersion;
            // The whole Hash array is parsed, starting at offset 0.
            Hash hash = Hash.ParseHash(hashRequest.Hash, 0, hashRequest.Hash.Length);

            // The defaults are type NONE and result UNKOWN. They go back unchanged for a message
            // type neither case handles. Each handled case overwrites the type with its matching
            // response type.
            GuestProtocol.HashResponse response = new GuestProtocol.HashResponse
                {
                    TypeInfo = new GuestProtocol.ContextMessage
                        {
                            ProtocolVersion = GuestProtocol.ProtocolVersion,
                            Type = GuestProtocol.ContextMessageType.NONE,
                        },
                    Result = GuestProtocol.FileResult.UNKOWN,
                };

            switch (hashRequest.TypeInfo.Type)
            {
                case GuestProtocol.ContextMessageType.SUBMIT:
                    Log.DebugFormat("Vote for file: Defs={0} / Hash={1}", version, hash);
                    // A false return leaves the result UNKOWN. The log reads that as an earlier
                    // clean vote for the same revision and hash.
                    if (server.Submit(guest, version, hash))
                    {
                        response.Result = GuestProtocol.FileResult.VOTED;
                    }
                    else
                    {
                        Log.Debug("The file has already been voted clean.");
                    }

                    response.TypeInfo.Type = GuestProtocol.ContextMessageType.SUBMIT_RESPONSE;
                    break;

                case GuestProtocol.ContextMessageType.REQUEST:
                    // A miss also leaves UNKOWN. Only a cache hit answers GOOD.
                    if (server.Request(version, hash))
                    {
                        Log.DebugFormat("The file is in cache.");
                        response.Result = GuestProtocol.FileResult.GOOD;
                    } else {
                        Log.Debug("The file is unknown.");
                    }

                    response.TypeInfo.Type = GuestProtocol.ContextMessageType.REQUEST_RESPONSE;
                    break;
            }

            return response;
        }

        /// <summary>
        /// Process a guest heartbeat.
        /// </summary>
        /// <param name="guest">The guest sending the heartbeat.</param>
        /// <param name="library">The library instance based to use to store guest VM info.</param>
        /// <param name="request">The heartbeat request.</param>
        /// <returns>The heartbeat response.</returns>
        private object ProcessHeartbeat(GuestVM guest, IGuestLibrary library, object request)
        {
            GuestProtocol.Heartbeat hbRequest = (GuestProtocol.Heartbeat)request;

            // convert hbRequest.SEPClientID to GUID and store it in guest VM object
            Guid sepClientId = CacheServerShared.Utils.GuidFromBytes(hbRequest.SEPClientID);
            // The "N" format gives 32 hex digits with no hyphens or braces. The value is replaced
            // on every heartbeat, and the setter takes the guest's lock.
            guest.SEPClientId = sepClientId.ToString("N");

            Log.DebugFormat("Client ID: {0}", guest.SEPClientId);
            return GuestProtocol.MakeHeartbeatResponse();
        }
    }
}
