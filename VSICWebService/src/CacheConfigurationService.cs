/*
 * Answers GET requests for cache configuration values by comparing the request's absolute URI
 * against a fixed list of URIs in order and returning the first match as an XML HttpResult. The
 * values come from three sources: the stats and cache parts of the configuration section, the root
 * log4net logger, and VSICWebService.CacheServer.Configuration. All of these are read up front, so
 * each branch only picks and wraps a value. The aggregate URI returns every value in one object,
 * the other URIs return a single value each, and an unmatched URI yields a 404 with no body.
 */
using System.Reflection;
using CacheServer;
using log4net;
using log4net.Repository.Hierarchy;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.Common.Web;

namespace VSICWebService
{
    public class CacheConfigurationService : RestServiceBase<CacheConfigurationRequest>
    {
		/// <summary>
		/// The logger is named after the type that declares the static initializer, here
		/// CacheConfigurationService.
		/// </summary>
		private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Returns metric based upon request on URI from state machine.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override object OnGet(CacheConfigurationRequest request)
        {
            // The section is read on every GET before any URI is matched, so even a request that
            // ends in 404 loads it.
            var section = CacheConfigurationSection.Get();
            var stats = section.Stats;

            var cacheConfig = section.Cache;

            // The repository is cast to Hierarchy to reach Root, and the root logger's level is
            // what gets reported as the logging level. A level set only on a child logger does not
            // show up here.
            var loggerRepository = (Hierarchy)log4net.LogManager.GetRepository();
            var logger = loggerRepository.Root;

            // Only the URI selects the answer and the request object is not read. The checks run
            // top to bottom and the first match returns, so two equal constants would make the
            // later branch unreachable.
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheConfigurationUrl))
            {
                // Every field except PerfFileSize is converted to a string with ToString.
                // PerfFileSize is passed through as stats.MaxSize, and the logging level uses the
                // level's DisplayName.
                var response = new CacheConfigurationAllRequest
                    {
                        CacheReductionAmount =
                            VSICWebService.CacheServer.Configuration.CacheReductionAmount.ToString(),
                        CleanupTimerInterval =
                            VSICWebService.CacheServer.Configuration.CacheCleanupTimerInterval.ToString(),
                        LoggingLevel = logger.Level.DisplayName,
                        MaximumMemoryUsagePercent = cacheConfig.PercentMemoryUsage.ToString(),
                        PerfFilePath = stats.File,
                        PerfFileSize = stats.MaxSize,
                        PerfFileUpdateInterval = stats.Interval.ToString()
                    };

                return new HttpResult(response, "application/xml");
            }

            // Return the amount of time (in seconds) that vframework waits before updating
            // the performance counters file
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheConfigurationPerfFileUpdateIntervalUrl))
            {
                // Each single-value branch logs the value at debug level before returning it.
                Log.DebugFormat("Perf file update interval in seconds: {0}", stats.Interval);
                // The single configuration values are wrapped in CacheConfigurationResponse with
                // the string form placed in Result.
                return new HttpResult(new CacheConfigurationResponse{
                    Result=
                    stats.Interval.ToString()
                },
                "application/xml");
            }

            // Return the path of the performance counters file that vframework periodically writes to
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheConfigurationPerfFilePathUrl))
            {
                Log.DebugFormat("Performance counters file path: {0}", stats.File);
                return new HttpResult(
                    new CacheConfigurationResponse{Result=
                    stats.File},
                "application/xml");
            }

            // Return the maximum allowed size of the performance counters file, in bytes
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheConfigurationPerfFileSizeUrl))
            {
                Log.DebugFormat("Performance counters file maximum allowed size: {0}", stats.MaxSize);
                return new HttpResult(new CacheConfigurationResponse{
                    Result=stats.MaxSize},
                "application/xml");
            }

            // Log file logging level (fatal, error, info, debug, etc)
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheConfigurationLoggingLevelUrl))
            {
                Log.DebugFormat("vSIC log file logging level: {0}", logger.Level.DisplayName);
                return new HttpResult(
                    new CacheConfigurationResponse{Result=
                    logger.Level.DisplayName}, "application/xml");
            }

            // Reduce the cache by this percentage
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheReductionAmountUrl))
            {
                // The reduction amount and cleanup interval are read from the running CacheServer
                // configuration, not from the configuration section.
                Log.DebugFormat("Cache reduction amount %: {0}",
                    VSICWebService.CacheServer.Configuration.CacheReductionAmount);
                // From here on the branches wrap their values in CacheStatisticsResponse and
                // assign the raw value to Result rather than a string.
                return new
                    HttpResult(new CacheStatisticsResponse{
                    Result = VSICWebService.CacheServer.Configuration.CacheReductionAmount}, "application/xml");
            }

            // The cache clean-up timer interval in seconds
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.CacheCleanupTimerIntervalUrl))
            {
                Log.DebugFormat("Cache clean-up timer interval (secs): {0}",
                    VSICWebService.CacheServer.Configuration.CacheCleanupTimerInterval);
                return new HttpResult
                    (new CacheStatisticsResponse{
                    Result=
                    VSICWebService.CacheServer.Configuration.CacheCleanupTimerInterval},
                    "application/xml");
            }

            // Take action when the memory usage of this process exceeds this threshold.
            if (VSICWebService.AreURIsEqual(RequestContext.AbsoluteUri, UriConstants.MaximumMemoryUsagePercentUrl))
            {
                // The memory limit comes from the cache part of the configuration section, not
                // from the CacheServer configuration.
                Log.DebugFormat("Maximum memory usage: {0}",
                    cacheConfig.PercentMemoryUsage.ToString());
                return new HttpResult(new CacheStatisticsResponse{
                    Result=
                    cacheConfig.PercentMemoryUsage}, "application/xml");
            }
            // This is reached only when no URI matched: a 404 with an XML content type and no
            // response object.
            return new HttpResult
            {
                StatusCode = 
                    System.Net.HttpStatusCode.NotFound,
                ContentType = "application/xml"
            };
        }
    }
}
