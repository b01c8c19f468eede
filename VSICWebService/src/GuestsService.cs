/*
 * Answers GET requests about registered guests, read from VSICWebService.Service.GuestLibrary, by
 * matching the absolute URI. One URI returns the count. Two URIs build a GuestVMsResponse: one
 * covers every guest and one covers only guests with a SEPClientId set. Each list is built by
 * collecting identifiers into an ArrayList and then wrapping each identifier in a new GuestVM.
 * Anything else gets a 404.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CacheServer;
using log4net;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceHost;
using System.Net;

namespace VSICWebService
{
    public class GuestsService : RestServiceBase<GuestsRequest>
    {
		private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Returns information about guests based on
        /// the request made of the vSIC webservice.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override object OnGet(GuestsRequest request)
        {
            // Return number of guests added
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.GuestsCountUrl))
            {
                // The logged count and the returned count are two separate reads of
                // GuestLibrary.Count.
                Log.DebugFormat("Number of guests: {0}", VSICWebService.Service.GuestLibrary.Count);
                return new HttpResult(new GuestsResponse{Result=VSICWebService.Service.GuestLibrary.Count}, "application/xml");
            }

            // Return list of guest IDs for all guests with non-null SEPClientId attribute.
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri,
                UriConstants.GuestsWithoutNullClientIdsUrl))
            {
                // The query is deferred and runs when the foreach below enumerates it, keeping
                // only guests whose SEPClientId is not null.
                var subquery = from x in VSICWebService.Service.GuestLibrary.Values
                    where x.SEPClientId != null
                    select x;

                var matchingGuids = new ArrayList();

                foreach (CacheServer.GuestVM guestVM in subquery)
                {
                    Log.DebugFormat("GUID: {0}", guestVM.SEPClientId);
                    // The SEPClientId is what gets collected here, not the guest's Guid.
                    matchingGuids.Add(guestVM.SEPClientId);
                }
                if (matchingGuids.Count == 0)
                {
                    // An empty result is only logged. The response is still built and carries an
                    // empty array.
                    Log.Debug("No guests have been added.");
                }

                var guests = new List<GuestVM>();
                foreach (var guid in matchingGuids)
                {
                    // The collected SEPClientId is stored in the new GuestVM's Guid field, so this
                    // list reports client IDs under Guid.
                    guests.Add(new GuestVM { Guid = (string)guid });
                }
                var response = new GuestVMsResponse();
                response.GuestVMs = guests.ToArray();
                // Count always equals the array length, for example 0 for an empty library.
                response.Count = response.GuestVMs.Length;
                return new HttpResult(response, "application/xml");
            }

            // Return list of guest IDs for all guests.
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri,
                UriConstants.GuestsUrl))
            {
                // No filter is applied here, so every guest in the library is listed by its own
                // Guid.
                var guestVMs = VSICWebService.Service.GuestLibrary.Values;
                var matchingGuids = new ArrayList();

                foreach (CacheServer.GuestVM guestVM in guestVMs)
                {
                    Log.DebugFormat("GUID: {0}", guestVM.Guid);
                    matchingGuids.Add(guestVM.Guid);
                }
                if (matchingGuids.Count == 0)
                {
                    Log.Debug("No guests have been added.");
                }

                var guests = new List<GuestVM>();

                for (int i = 0; i < matchingGuids.Count; i++)
                {
                    var guest = new GuestVM();
                    // ToString turns each stored Guid into its string form for the response.
                    guest.Guid = matchingGuids[i].ToString();
                    guests.Add(guest);
                }
                var response = new GuestVMsResponse();
                response.GuestVMs = guests.ToArray();
                response.Count = response.GuestVMs.Length;
                return new HttpResult(response, "application/xml");
            }

            // This is the fallback when neither the count URI nor either list URI matched.
            return new HttpResult
            {
                StatusCode = HttpStatusCode.NotFound,
                ContentType = "application/xml"
            };
        }
    }
}
