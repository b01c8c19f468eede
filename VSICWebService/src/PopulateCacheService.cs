using CacheServer;
using static CacheServer.GuestProtocol;
using EPSecLib;
using EPSecWebService;
using log4net;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;

namespace VSICWebService
{
    public class PopulateCacheService : RestServiceBase<PopulateCacheRequest>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        // Used to indicate when to stop populating the cache.
        private static bool stopPopulating = false;

        // Stores each thread that is used to populate the cache.
        private static List<Thread> workers = new List<Thread>();

        // Object used in the oject.lock(obj) call.
        private static object monitor = new object();

        // Used to generate a random hash for the cache population requests.
        private static Random random = new Random();

        /// <summary>
        /// If the request is a start pruning test request, starts 5 threads that continously generate random
        /// hash requests and evaluate them. This is to simulate an overloaded cache.
        /// </summary>
        /// <param name="request">The request to populate the cache.</param>
        /// <returns>True if the request was interpreted as a start pruning test request, 404 otherwise.</returns>
        public override object OnPost(PopulateCacheRequest request)
        {
            // EPSec handler should have been initialized and created a local cache.
            if (EPSecEmulationAPI.Handler == null)
            {
                Log.Error("EPSec handler is null.");
                // Returning false means the start request was refused and no workers are started.
                return false;
            }

            if(VSICWebService.AreURIsEqual(base.RequestContext.AbsoluteUri, UriConstants.StartPruningTestUrl))
            {
                // Clearing the list drops references to any workers from an earlier start, so a
                // later stop call only joins threads started by this call.
                lock (workers)
                {
                    workers.Clear();
                    // Must be reset before starting threads, or workers would exit at once after a
                    // previous stop.
                    stopPopulating = false;

                    // Five workers run concurrently; each sleeps 2 ms per lookup, so the load is
                    // bounded by the handler's speed, not only by the sleep.
                    for(int i = 0; i < 5; i++)
                    {
                        Thread t = new Thread(new ParameterizedThreadStart(FillCache)) { IsBackground = true };
                        workers.Add(t);
                        // The request is passed through so each worker can read the guest's client id.
                        t.Start(request);
                    }
                }

                return true;
            }

            return new HttpResult(){StatusCode = HttpStatusCode.NotFound, ContentType = "application/xml"};
        }

        /// <summary>
        /// Stops the cache population if the request is a stop pruning test request.
        /// </summary>
        /// <param name="request">The request to stop cache population.</param>
        /// <returns>True if the request was interpreted as a stop pruning test request, 404 otherwise.</returns>
        public override object OnGet(PopulateCacheRequest request)
        {
            if (VSICWebService.AreURIsEqual(base.RequestContext.AbsoluteUri, UriConstants.StopPruningTestUrl))
            {
                // Workers notice the flag on their next loop pass, so they stop after finishing at
                // most one lookup each; the answer comes once they have.
                stopPopulating = true;
                StopThreads();
                return new HttpResult(true, "application/xml");
            }

            return new HttpResult() { StatusCode = HttpStatusCode.NotFound, ContentType = "application/xml" };
        }

        /// <summary>
        /// Creates a large number of hash requests for random hashes. The requests are guaranteed
        /// not to be cached because a random hash is very unlikely to correspond to a file on disk.
        /// </summary>
        /// <param name="data">The request for cache population. This is used to retrieve the client id.</param>
        private void FillCache(object data)
        {
            PopulateCacheRequest request = data as PopulateCacheRequest;
            if (request == null)
            {
                Log.Error("The request data transfer object is null.");
                return;
            }

            while(true)
            {
                if(stopPopulating)
                {
                    return;
                }
                Thread.Sleep(2);
                byte[] rndBytes = new byte[4];
                string content = String.Empty;

                // Random is not thread-safe and all workers share the static instance, so draws go
                // through this lock, which is static too.
                lock(monitor)
                {
                    random.NextBytes(rndBytes);
                    // The 4 random bytes become a uint of at most 8 hex digits, which "x32"
                    // left-pads with zeros to 32 characters, so only the last 8 digits vary; e.g.
                    // 0x1A2B3C4D gives 24 zeros followed by "1a2b3c4d".
                    content = BitConverter.ToUInt32(rndBytes, 0).ToString("x32");
                }

                Hash hash = new Hash(content);

                // The revision must be exactly 11 digits, read as yyyy mm dd plus a 3-digit
                // increment; here it is 2011, 09, 16 and increment 123, which fits the byte parse
                // in BuildRequestContext.
                HandleHashRequest(request.ClientId, "20110916123", hash.ToString(), ContextMessageType.SUBMIT);
            }
        }

        /// <summary>
        /// Checks to see if any cache population threads are still active and stops them if they are.
        /// </summary>
        private void StopThreads()
        {
            // Join waits on each still-running worker, so this returns only after all have left
            // their loops.
            lock (workers)
            {
                foreach (Thread t in workers)
                {
                    if (t.IsAlive)
                    {
                        t.Join();
                    }
                }
            }
        }

        /// <summary>
        /// Handles hash requests made by a VM (clientid) with the given cloud reputation and hash. The request
        /// is then forwarded to the EPSec API.
        /// </summary>
        /// <param name="clientid">The VM client id.</param>
        /// <param name="revision">The definition file version.</param>
        /// <param name="hash">The hash to evaluate.</param>
        /// <param name="type">The type of request we are sending.</param>
        /// <returns>True if the hash was judged malicious, false otherwise or if the VM is not powered on.</returns>
        private bool HandleHashRequest(string clientid, string revision, string hash, ContextMessageType type)
        {
            // Only a REQUEST is sent as a file open event; every other type, including the SUBMIT
            // used by the workers, goes as a file close event.
            EPSecFileEventType vsEventType = (type == ContextMessageType.REQUEST) ? EPSecFileEventType.EPSEC_FILE_EVENT_OPEN : EPSecFileEventType.EPSEC_FILE_EVENT_CLOSE;

            // make sure the guest VM handle is available
            EPSecVmHandle hostHandle;
            // A client id missing from Guests counts as not powered on, and the call returns false
            // without building a request.
            bool poweredOn = EPSecEmulationAPI.Guests.TryGetValue(clientid, out hostHandle);

            try
            {
                Log.DebugFormat("status is {0}:", poweredOn);

                // client is powered on
                if (poweredOn)
                {
                    using (EPSecFileHandle reqHandle = BuildRequestContext(revision, hash, type))
                    {
                        EPSecEmulationAPI.Handler.EPSecFileEventHandler(vsEventType, reqHandle, hostHandle.Data);

                        HashResponse response = (HashResponse)reqHandle.ContextOut;

                        Log.Debug(response.Result);

                        // The same flag is reused as the result: true when the file was judged BAD.
                        poweredOn = response.Result == FileResult.BAD;
                    }
                }
                else
                {
                    Log.DebugFormat("The client \"{0}\" is not powered on.", clientid);
                }
            }
            catch
            {
                Log.Error("Pruning test stopped unexpectedly. Please use the stop call to stop the test.");
                poweredOn = false;
            }
            return poweredOn;
        }

        /// <summary>
        /// Converts the hash and revision information into a EPSecFileHandle. Creates a
        /// hash request using the given data.
        /// </summary>
        /// <param name="revision">Definition file version</param>
        /// <param name="hash">The hash to request.</param>
        /// <param name="type">The type of request.</param>
        /// <returns>A file handle whose input context holds the hash request.</returns>
        private EPSecFileHandle BuildRequestContext(string revision, string hash, ContextMessageType type)
        {
            long revValue;
            // A revision that is not 11 non-negative digits throws here; in HandleHashRequest the
            // surrounding catch logs and returns false, so a worker keeps looping rather than
            // dying.
            if (revision.Length != 11 || !Int64.TryParse(revision, out revValue) || revValue < 0)
            {
                Log.Debug("Failed to parse revision");
                throw new DefinitionParseException("Failed to parse revision.");
            }

            string year = revision.Substring(0, 4);
            string month = revision.Substring(4, 2);
            string day = revision.Substring(6, 2);
            // The increment is three digits but is parsed as a Byte, so only "000" to "255"
            // succeed; a larger value throws OverflowException.
            string increment = revision.Substring(8, 3);

            Hash hashObj = new Hash(hash);

            var hashRequest = new HashRequest
            {
                TypeInfo =
                {
                    ProtocolVersion = GuestProtocol.ProtocolVersion,
                    Type = type
                },
                Hash = hashObj.Bytes,
                DefVersion = new PackedDefinitionVersion(Int32.Parse(year),
                    Byte.Parse(month),
                    Byte.Parse(day),
                    Byte.Parse(increment)),
            };

            var ctx = new EPSecFileEventContext
            {
                length = (uint)Marshal.SizeOf(hashRequest)
            };
            // The unmanaged buffer is sized from the marshalled struct, not the managed object, so
            // the copy below fits exactly.
            ctx.ptr = Marshal.AllocHGlobal((int)ctx.length);
            Marshal.StructureToPtr(hashRequest, ctx.ptr, false);

            return new EPSecFileHandle
            {
                ContextIn = ctx
            };
        }


    }
}
