/*
 * Declares the messages the web service exchanges, plus the relative paths and full URLs it is
 * reached at. Each request and response class becomes XML elements. The client power and
 * cache-population messages use no namespace, and the rest use the VSICWebService namespace.
 * UriConstants builds every path from shared segment strings. Each full URL puts the listening
 * base, made from the machine address and a fixed port, in front of a path, so editing a segment
 * or the port moves every route built from it.
 */
using System.Runtime.Serialization;

namespace VSICWebService
{
    /// <summary>
    /// The empty namespace makes the elements of this and the next five contracts unqualified, so
    /// payloads for them must carry no xmlns for the serializer to match them.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PopulateCacheRequest
    {
        [DataMember]
        public string ClientId { get; set; }
    }

    [DataContract(Namespace = "")]
    public class PopulateCacheResponse
    {
        [DataMember]
        public bool Result { get; set; }
    }

    [DataContract(Namespace = "")]
    public class PowerOffRequest
    {
        [DataMember]
        public string ClientId { get; set; }
    }

    [DataContract(Namespace = "")]
    public class PowerOffResponse
    {
        [DataMember]
        public bool Result { get; set; }
    }
    
    [DataContract(Namespace = "")]
    public class PowerOnRequest
    {
        [DataMember]
        public string ClientId { get; set; }
    }

    [DataContract(Namespace = "")]
    public class PowerOnResponse
    {
        [DataMember]
        public bool Result { get; set; }
    }

    /// <summary>
    /// From here on the contracts use the VSICWebService namespace, so payloads for these types
    /// have to carry it, unlike the client messages above.
    /// </summary>
    [DataContract(Namespace = "VSICWebService")]
    public class CacheConfigurationRequest
    {
        [DataMember]
        public string ConfigType { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class CacheConfigurationResponse
    {
        [DataMember]
        public string Result { get; set; }
    }

    /// <summary>
    /// With no DataContract attribute, the serializer treats this as a plain type and includes
    /// every public read/write property. Values travel as unparsed strings, and the seven names
    /// match the last segments of the seven configuration paths in UriConstants.
    /// </summary>
    public class CacheConfigurationAllRequest
    {
        public string LoggingLevel { get; set; }
        public string PerfFileUpdateInterval { get; set; }
        public string PerfFilePath { get; set; }
        public string PerfFileSize { get; set; }
        public string MaximumMemoryUsagePercent { get; set; }
        public string CacheReductionAmount { get; set; }
        public string CleanupTimerInterval { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class CacheStatisticsRequest
    {
        [DataMember]
        public string StatsType { get; set; }

        [DataMember]
        public string Stats { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class CacheStatisticsResponse
    {
        [DataMember]
        public double Result { get; set; }
    }

    /// <summary>
    /// Also serialized as a plain type, through CacheStatsResponse.Result. The memory figure is a
    /// string, while the counters and TimeStamp are unsigned 64-bit and cannot go negative.
    /// </summary>
    public class StatisticsRequest
    {
        public string MemoryUsagePercent { get; set; }
        public ulong CacheSize { get; set; }
        public ulong Requests { get; set; }
        public ulong Submits { get; set; }
        public ulong TimeStamp { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class CacheStatsResponse
    {
        [DataMember]
        public StatisticsRequest Result { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class GuestsRequest
    {
        [DataMember]
        public string Count { get; set; }

        [DataMember]
        public string ClientIds { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class GuestsResponse
    {
        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public string[] ClientGUIDs { get; set; }
    }

    [DataContract(Namespace = "VSICWebService")]
    public class GuestVM
    {
        [DataMember]
        public string Guid { get; set; }
    }

    /// <summary>
    /// The guests as GuestVM elements under GuestVMs, and their count.
    /// </summary>
    [DataContract(Namespace = "VSICWebService")]
    public class GuestVMsResponse
    {
        [DataMember]
        public GuestVM[] GuestVMs { get; set; }

        [DataMember]
        public int Count { get; set; }
    }

    /// <summary>
    /// Static readonly fields initialize in textual order on first use of the class.
    /// MachineIPAddress must stay above ListeningOn, and each segment above the paths built from
    /// it. A field moved below its user would be read as null and concatenated as an empty string.
    /// </summary>
    public static class UriConstants
    {
        /// <summary>
        /// Resolved once per process in the type initializer. If the lookup throws, the first
        /// access to any member fails with a TypeInitializationException, and later address changes
        /// are never picked up.
        /// </summary>
        public static readonly string MachineIPAddress = WebServiceHost.GetMachineAddress().ToString();
        public static readonly string ListeningOn = "http://" + MachineIPAddress + ":48666";
        public static readonly string WebServiceName = "/vSICWebService";
        public static readonly string CacheStatistics = "/CacheStatistics";
        public static readonly string CacheStats = "/CacheStats";
        public static readonly string CacheServer = "/CacheServer";
        public static readonly string Configuration = "/Configuration";
        public static readonly string Guests = "/Guests";

        /// <summary>
        /// Each Uri field is a host-relative path, and its paired Url field is that path with
        /// ListeningOn in front.
        /// </summary>
        public static readonly string PercentMemoryUsageUri = WebServiceName + CacheStatistics + "/PercentMemoryUsage";
        public static readonly string PercentMemoryUsageUrl = ListeningOn + PercentMemoryUsageUri;
        public static readonly string CacheSizeUri = WebServiceName + CacheStatistics + "/CacheSize";
        public static readonly string CacheSizeUrl = ListeningOn + CacheSizeUri;
        public static readonly string CacheRequestsUri = WebServiceName + CacheStatistics + "/Requests";
        public static readonly string CacheRequestsUrl = ListeningOn + CacheRequestsUri;
        public static readonly string CacheSubmitsUri = WebServiceName + CacheStatistics + "/Submits";
        public static readonly string CacheSubmitsUrl = ListeningOn + CacheSubmitsUri;

        /// <summary>
        /// The braces mark a placeholder rather than literal text, so this pattern matches any
        /// single segment after CacheStatistics, the four names above included. It has no Url
        /// counterpart.
        /// </summary>
        public static readonly string CacheStatisticsType = WebServiceName + CacheStatistics + "/{StatsType}";
        public static readonly string CacheStatsUri = WebServiceName + CacheStats;
        public static readonly string CacheStatsUrl = ListeningOn + CacheStatsUri;
        public static readonly string CacheConfigurationUri = WebServiceName + CacheServer + Configuration;
        /// <summary>
        /// Built from the segments rather than from CacheConfigurationUri, yet it yields the same
        /// string as ListeningOn plus that path. Editing one expression without the other would
        /// split them.
        /// </summary>
        public static readonly string CacheConfigurationUrl = ListeningOn + WebServiceName + CacheServer + Configuration;

        public static readonly string MaximumMemoryUsagePercentUri = WebServiceName + CacheServer + Configuration + "/MaximumMemoryUsagePercent";
        public static readonly string MaximumMemoryUsagePercentUrl = ListeningOn + MaximumMemoryUsagePercentUri;
        public static readonly string CacheReductionAmountUri = WebServiceName + CacheServer + Configuration + "/CacheReductionAmount";
        public static readonly string CacheReductionAmountUrl = ListeningOn + CacheReductionAmountUri;
        public static readonly string CacheCleanupTimerIntervalUri = WebServiceName + CacheServer + Configuration + "/CleanupTimerInterval";
        public static readonly string CacheCleanupTimerIntervalUrl = ListeningOn + CacheCleanupTimerIntervalUri;
        public static readonly string CacheConfigurationLoggingLevelUri = WebServiceName + CacheServer + Configuration + "/LoggingLevel";
        public static readonly string CacheConfigurationLoggingLevelUrl = ListeningOn + CacheConfigurationLoggingLevelUri;
        public static readonly string CacheConfigurationPerfFileUpdateIntervalUri = WebServiceName + CacheServer + Configuration + "/PerfFileUpdateInterval";
        public static readonly string CacheConfigurationPerfFileUpdateIntervalUrl = ListeningOn + CacheConfigurationPerfFileUpdateIntervalUri;
        public static readonly string CacheConfigurationPerfFilePathUri = WebServiceName + CacheServer + Configuration + "/PerfFilePath";
        public static readonly string CacheConfigurationPerfFilePathUrl = ListeningOn + CacheConfigurationPerfFilePathUri;
        public static readonly string CacheConfigurationPerfFileSizeUri = WebServiceName + CacheServer + Configuration + "/PerfFileSize";
        public static readonly string CacheConfigurationPerfFileSizeUrl = ListeningOn + CacheConfigurationPerfFileSizeUri;
        /// <summary>
        /// A placeholder path like CacheStatisticsType, whose last segment can be any of the seven
        /// configuration names above.
        /// </summary>
        public static readonly string CacheConfigurationConfigTypeUri = WebServiceName + CacheServer + Configuration + "/{ConfigType}";
        public static readonly string GuestsUri = WebServiceName + Guests;
        public static readonly string GuestsUrl = ListeningOn + GuestsUri;
        public static readonly string GuestsCountUri = WebServiceName + Guests + "/Count";
        public static readonly string GuestsCountUrl = ListeningOn + GuestsCountUri;
        /// <summary>
        /// Sits directly under the service root, not under the Guests segment, so edits to Guests
        /// leave it unchanged.
        /// </summary>
        public static readonly string GuestsWithoutNullClientIdsUri = WebServiceName + "/GuestsWithoutNullClientIds";
        public static readonly string GuestsWithoutNullClientIdsUrl = ListeningOn + GuestsWithoutNullClientIdsUri;
        public static readonly string EPSecEventUri = WebServiceName + "/EPSecEvent";
        /// <summary>
        /// The power paths extend EPSecEventUri and, like it, exist only in relative form.
        /// </summary>
        public static readonly string PowerOffRequestUri = EPSecEventUri + "/Off";
        public static readonly string PowerOnRequestUri = EPSecEventUri + "/On";
        public static readonly string StartPruningTestUri = WebServiceName + "/StartPruningTest";
        public static readonly string StartPruningTestUrl = ListeningOn + StartPruningTestUri;
        public static readonly string StopPruningTestUri = WebServiceName + "/StopPruningTest";
        public static readonly string StopPruningTestUrl = ListeningOn + StopPruningTestUri;
    }
}
