/*
 * Answers GET requests for cache statistics by matching the absolute URI in order and returning
 * either a combined snapshot or one counter as an XML HttpResult. Memory usage is computed on
 * every call before any matching. The counts are read from CachePerformance.Counters at the moment
 * each branch runs. A URI that matches nothing gets a 404.
 */
using System;
using System.Reflection;
using CacheServerShared;
using CacheServer;
using log4net;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceHost;
using ServiceStack.Common.Web;
using System.Net;

namespace VSICWebService
{
    public class CacheStatisticsService : RestServiceBase<CacheStatisticsRequest>
    {
		private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Return metric based on request URI that was sent in state machine.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override object OnGet(CacheStatisticsRequest request)
        {
            // The full URI is logged before matching, so an unmatched request still leaves a
            // trace.
            Log.DebugFormat("GET on URI : {0}",
                RequestContext.AbsoluteUri);

            // This is computed for every request, including requests that end in a 404.
            var totalMemory = CacheServerShared.Utils.GetTotalPhysicalMemory();
            // GetTotalMemory(false) gives this process's managed heap bytes without forcing a
            // collection. The cast to double avoids integer division, which would almost always
            // give 0. For example, 512 MiB over 8 GiB gives 0.0625, which becomes 6.25 below.
            var usages = (GC.GetTotalMemory(false) / (double)(totalMemory));
            var memoryUsage = usages * 100;

            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheStatsUrl))
            {
                // The timestamp is whole seconds since 1970-01-01 UTC. The cast to ulong drops the
                // fraction, so 1000.9 seconds becomes 1000. The counter values are also cast to
                // ulong for the snapshot.
                var response = new StatisticsRequest
                {
                    TimeStamp = 
                        (ulong)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, 
                        System.DateTimeKind.Utc))).TotalSeconds,
                    CacheSize = ((ulong)CachePerformance.Counters.
                        Items.Value),
                    MemoryUsagePercent = memoryUsage.ToString(),
                    Submits = ((ulong)CachePerformance.Counters.
                        Submits.Value),
                    Requests = ((ulong)CachePerformance.Counters.
                        Requests.Value)
                };

                Log.DebugFormat("TimeStamp = {0} / Cache size = {1} / Memory used in % = {2} / Number of submits = {3} / Number of requests: {4}",
                    response.TimeStamp, response.CacheSize,
                    response.MemoryUsagePercent,
                    response.Submits, response.Requests);

                // The snapshot is nested inside CacheStatsResponse.Result and is not returned
                // directly.
                return new HttpResult(new CacheStatsResponse{Result = response}, "application/xml");
            }

            // Return cache size (in number of entries)
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheSizeUrl))
            {
                Log.DebugFormat("Cache size: {0}", (ulong)CachePerformance.Counters.Items.Value);
                // The single-counter branches return the counter's Value without the ulong cast
                // that the snapshot applies.
                return new HttpResult(new CacheStatisticsResponse{Result=
                    CachePerformance.Counters.Items.Value}, "application/xml");
            }

            // Return memory used (in %) by the caching component
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.PercentMemoryUsageUrl))
            {
                Log.DebugFormat("Memory used in % : {0}", memoryUsage);
                // This returns the percentage as a double, unlike the snapshot, which holds its
                // string form.
                return new HttpResult(new CacheStatisticsResponse{Result=memoryUsage}, "application/xml");
            }

            // Return total number of submits to the cache
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheSubmitsUrl))
            {
                Log.DebugFormat("Number of submits: {0}", CachePerformance.Counters.Submits.Value);
                return new HttpResult(new CacheStatisticsResponse{Result=
                    CachePerformance.Counters.Submits.Value}, "application/xml");
            }

            // Return total number of requests to the Cache
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheRequestsUrl))
            {
                Log.DebugFormat("Number of requests: {0}", CachePerformance.Counters.Requests.Value);
                return new HttpResult(new CacheStatisticsResponse{Result=
                    CachePerformance.Counters.Requests.Value}, "text/xml");
            }

            // This is the fallback when no statistics URI matched.
            return new HttpResult
            {
                StatusCode = HttpStatusCode.NotFound,
                ContentType = "application/xml"
            };
        }
    }
}
