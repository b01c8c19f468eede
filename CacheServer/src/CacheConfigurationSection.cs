/*
 * Maps the "cacheServer" configuration section onto typed settings for the cache, the epsec
 * listener and stats recording. Get reads the section either from a given Configuration object or
 * from the application's default configuration. Each nested element exposes its attributes as
 * properties with defaults. Several getters check ranges and, on a bad value, log it and return a
 * fallback instead of throwing, while the stored value stays as it was. The GUID getter is the
 * only read that can write: it replaces the default GUID with a new one and saves the
 * configuration.
 */
using System;
using System.Configuration;
using System.Reflection;

using CacheServerShared;

using log4net;

namespace CacheServer
{
	public class CacheConfigurationSection : ConfigurationSection
	{
		/// <summary>
		/// With a Configuration, such as one opened for a specific file, the section comes from
		/// that object; with null it comes from the application's configuration through
		/// ConfigurationManager. Either way the result is null when no "cacheServer" section is
		/// declared.
		/// </summary>
		public static CacheConfigurationSection Get (Configuration config = null)
		{
			if (null != config) {
				return (CacheConfigurationSection)config.GetSection (SectionName);
			} else {
				return (CacheConfigurationSection)ConfigurationManager.GetSection (SectionName);
			}
		}

		const string SectionName = "cacheServer";
		const string CacheElementName = "cache";
		const string EPSecElementName = "epsec";
		const string StatsElementName = "stats";

		#region ConfigurationSection properties
		/// <summary>
		/// The cache element is marked required, while epsec and stats are optional and read with
		/// their defaults when absent.
		/// </summary>
		[ConfigurationProperty(CacheElementName, IsRequired = true)]
		public CacheConfigurationElement Cache
		{
			get { return (CacheConfigurationElement)this[CacheElementName]; }
			set { this[CacheElementName] = value; }
		}

		[ConfigurationProperty(EPSecElementName, IsRequired = false)]
		public EPSecConfigurationElement EPSec
		{
			get { return (EPSecConfigurationElement)this[EPSecElementName]; }
			set { this[EPSecElementName] = value; }
		}

		[ConfigurationProperty(StatsElementName, IsRequired = false)]
		public StatsConfigurationElement Stats
		{
			get { return (StatsConfigurationElement)this[StatsElementName]; }
			set { this[StatsElementName] = value; }
		}
		#endregion ConfigurationSection properties
		
		/// <summary>
		/// Implements ICacheConfiguration, the interface through which CacheManager reads its
		/// limits.
		/// </summary>
		public class CacheConfigurationElement : ConfigurationElement, ICacheConfiguration
		{
			static readonly ILog Log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

			public const string GUIDSetting    = "guid";
			public const string GUIDDefault    = "00000000-0000-4000-A000-000000000000";

			public const string VoteCountSetting  = "vote.count";
			public const byte   VoteCountDefault  = 1;
			public const byte   VoteCountMinimum  = 1;
			public const byte   VoteCountMaximum  = 15;

			public const string CleanIntervalSetting = "clean.interval";
			public const uint   CleanIntervalDefault = 10;

			public const string PercentMemUsageSetting = "mem.usage";
			public const ulong  PercentMemUsageDefault = 50;
			public const ulong  PercentMemUsageMinimum = 10;
			public const ulong  PercentMemUsageMaximum = 90;
			
			public const string MaximumCacheEntriesSetting = "entries.max";
			public const ulong MaximumCacheEntriesDefault  = 0;

			public const string PruneSizeSetting = "prune.size";
			public const uint   PruneSizeDefault = 10;
			public const uint   PruneSizeMinimum = 10;
			public const uint   PruneSizeMaximum = 100;

			public const string ConcurrencyLevelSetting = "concurrency.level";
			public const uint   ConcurrencyLevelDefault = 16;

			public const string InitialCapacitySetting = "initial.capacity";
			public const uint   InitialCapacityDefault = 1318699;  //Prime number.

			/// <summary>
			/// The pattern accepts only the version-4 layout: hex groups of 8-4-4-4-12, with the
			/// third group starting with 4 and the fourth with 8, 9, A or B.
			/// </summary>
			[ConfigurationProperty(GUIDSetting, DefaultValue=GUIDDefault, IsRequired=false)]
			[RegexStringValidator("^[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-4[a-fA-F0-9]{3}-[89ABab][a-fA-F0-9]{3}-[a-fA-F0-9]{12}$")]
			public string GUID
			{
				// When the stored value equals GUIDDefault, a new random GUID is generated. If the
				// element is writable, the GUID is stored and the whole configuration saved, so
				// later reads return that same GUID. On a read-only element the generated value is
				// returned without being kept, so each read yields a different one.
				get {
					var guid = (string)this[GUIDSetting];
					if (guid == GUIDDefault) {
						guid = System.Guid.NewGuid().ToString();
						if (!IsReadOnly ()) {
							this[GUIDSetting] = guid;
							// Set this shared system GUID.
							CurrentConfiguration.Save ();
						}
					}
					return guid;
				}
				set {
					this[GUIDSetting] = value;
				}
			}

            /// <summary>
            /// CacheManager casts this to int and uses it as the starting capacity of its
            /// ConcurrentDictionary; no range check is made here.
            /// </summary>
            [ConfigurationProperty(InitialCapacitySetting, DefaultValue=InitialCapacityDefault, IsRequired=false)]
            public uint InitialCapacity
            {
                get { return (uint)this[InitialCapacitySetting]; }
                set { this[InitialCapacitySetting] = value; }
            }

			[ConfigurationProperty(VoteCountSetting, DefaultValue=VoteCountDefault, IsRequired=false)]
			public byte MinimumVotesNeeded
			{
				// The valid range is VoteCountMinimum to VoteCountMaximum (1 to 15). For a stored
				// 0 or 20 the getter logs and returns VoteCountMinimum, which equals the default
				// of 1.
				get {
					var count = (byte)this[VoteCountSetting];
					// Allowing a value of 0 means we are untested for YARA posture changes.
					if (count > VoteCountMaximum || count < VoteCountMinimum) {
						count = VoteCountMinimum;
						Log.InfoFormat ("The configuration value for cache \"{0}\" is invalid. Setting to the default {1}.", VoteCountSetting, count);
					}
					return count;
				}
                set { this[VoteCountSetting] = value; }
            }

			[ConfigurationProperty(CleanIntervalSetting, DefaultValue=CleanIntervalDefault, IsRequired=false)]
			public uint CacheCleanupTimerInterval
            {
				// Returned without any range check.
				get { return (uint)this[CleanIntervalSetting]; }
                set { this[CleanIntervalSetting] = value; }
            }

            [ConfigurationProperty(PercentMemUsageSetting, DefaultValue=PercentMemUsageDefault, IsRequired=false)]
			public ulong PercentMemoryUsage
			{
                // The accepted range is 10 to 90 percent; a value outside it, such as 5 or 95, is
                // logged and replaced by the default 50. MaximumMemoryUsage takes this share of
                // physical memory.
                get {
					var percent = (ulong)this[PercentMemUsageSetting];
					if (percent < PercentMemUsageMinimum || percent > PercentMemUsageMaximum) {
						percent = PercentMemUsageDefault;
						Log.InfoFormat ("The configuration value for cache \"{0}\" is invalid. Setting to the default {1}.", PercentMemUsageSetting, percent);
					}
					return percent;
				}
				set { this[PercentMemUsageSetting] = value; }
			}

			/// <summary>
			/// Holds total physical memory after the first lookup; 0 means not yet fetched, so a
			/// lookup that yields 0 is repeated on each read.
			/// </summary>
			ulong totalPhysicalMemoryCached;
			public ulong MaximumMemoryUsage
			{
				// Multiplies before dividing so integer division loses under one byte: with
				// 8,589,934,592 bytes of RAM and 50 percent, the limit is 4,294,967,296 bytes.
				// NeedToClean compares GC.GetTotalMemory with this value.
				get {
					if (0 == totalPhysicalMemoryCached) {
						totalPhysicalMemoryCached = Utils.GetTotalPhysicalMemory ();
					}
					return totalPhysicalMemoryCached * PercentMemoryUsage / 100;
				}
			}

			/// <summary>
			/// 0, the default, means no entry limit, and NeedToClean then uses the memory limit
			/// instead; any other value makes the entry count the only cleaning trigger.
			/// </summary>
			[ConfigurationProperty(MaximumCacheEntriesSetting, DefaultValue=MaximumCacheEntriesDefault, IsRequired=false)]
			public ulong MaximumCacheEntries
			{
                get { return (ulong)this[MaximumCacheEntriesSetting]; }
				set { this[MaximumCacheEntriesSetting] = value; }
			}

			[ConfigurationProperty(PruneSizeSetting, DefaultValue=PruneSizeDefault, IsRequired=false)]
			public uint CacheReductionAmount
			{
                // The percentage of entries CleanCache removes per pass. Values outside 10 to 100
                // are logged and replaced by PruneSizeMinimum, which equals the default; at 10
                // percent with 2,000 entries, a pass removes 200.
                get {
					var size = (uint)this[PruneSizeSetting];
					if (size < PruneSizeMinimum || size > PruneSizeMaximum) {
						size = PruneSizeMinimum;
						Log.InfoFormat ("The configuration value for cache \"{0}\" is invalid. Setting to the default {1}.", PruneSizeSetting, size);
					}
					return size;
				}
                set { this[PruneSizeSetting] = value; }
            }

			[ConfigurationProperty(ConcurrencyLevelSetting, DefaultValue=ConcurrencyLevelDefault, IsRequired=false)]
			public uint ConcurrencyLevel
			{
                // Passed, after a cast to int, as the concurrency level of CacheManager's
                // ConcurrentDictionary.
                get { return (uint)this[ConcurrencyLevelSetting]; }
                set { this[ConcurrencyLevelSetting] = value; }
			}
		}

		/// <summary>
		/// Every value here, including numeric ones such as port, threads and maxEvents, is kept
		/// and returned as a string without parsing or validation, so any conversion or checking is
		/// left to the code that reads them.
		/// </summary>
		public class EPSecConfigurationElement : ConfigurationElement, IEPSecConfiguration
		{
			public const string PortSetting    = "port";
			public const string PortDefault    = "48651";

			public const string TempPathSetting    = "path";
			public const string TempPathDefault    = "/tmp/";

			public const string VendorIdSetting    = "vendorID";
			public const string VendorIdDefault    = "SYVENOR";
			
			public const string ThreadsSetting = "threads";
			public const string ThreadsDefault = "64";

			public const string MaxEventsSetting = "maxEvents";
			public const string MaxEventsDefault = "16";

			public const string InterfaceSetting = "interface";
			public const string InterfaceDefault = "eth1";
			public const string IPPrefixSetting = "ip.prefix";
			public const string IPPrefixDefault = "169.254.";

			[ConfigurationProperty(PortSetting, DefaultValue=PortDefault, IsRequired=false)]
			public string Port
			{
				get { return (string)this[PortSetting]; }
				set { this[PortSetting] = value; }
			}

			[ConfigurationProperty(TempPathSetting, DefaultValue=TempPathDefault, IsRequired=false)]
			public string TempPath
			{
				get { return (string)this[TempPathSetting]; }
				set { this[TempPathSetting] = value; }
			}

			[ConfigurationProperty(VendorIdSetting, DefaultValue=VendorIdDefault, IsRequired=false)]
			public string VendorID
			{
				get { return (string)this[VendorIdSetting]; }
				set { this[VendorIdSetting] = value; }
			}

			#region Threads Info Props
			[ConfigurationProperty(ThreadsSetting, DefaultValue=ThreadsDefault, IsRequired=false)]
			public string NumThreads
			{
				get { return (string)this[ThreadsSetting]; }
				set { this[ThreadsSetting] = value; }
			}

			[ConfigurationProperty(MaxEventsSetting, DefaultValue=MaxEventsDefault, IsRequired=false)]
			public string MaxEvents
			{
				get { return (string)this[MaxEventsSetting]; }
				set { this[MaxEventsSetting] = value; }
			}
			#endregion Threads Info Props

			[ConfigurationProperty(InterfaceSetting, DefaultValue=InterfaceDefault, IsRequired=false)]
			public string Interface
			{
				get { return (string)this[InterfaceSetting]; }
				set { this[InterfaceSetting] = value; }
			}

			[ConfigurationProperty(IPPrefixSetting, DefaultValue=IPPrefixDefault, IsRequired=false)]
			public string IPPrefix
			{
				get { return (string)this[IPPrefixSetting]; }
				set { this[IPPrefixSetting] = value; }
			}
		}
		
		/// <summary>
		/// Interval and MaxSize log problems each time they are read, and Enabled depends on
		/// Interval.
		/// </summary>
		public class StatsConfigurationElement : ConfigurationElement, IStatsConfiguration
		{
			static readonly ILog Log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

			public const string FileSetting       = "file";
			public const string FileDefault       = "vSIC_Perf.csv";

			public const string IntervalSetting   = "interval";
			public const uint   IntervalDefault   = 10;

			public const string MaxSizeSetting    = "maxSize";
			public const string MaxSizeDefault    = "1MB";

			public const string MaxBackupsSetting = "maxBackups";
			public const int    MaxBackupsDefault = 1;

			public const string EnabledSetting    = "enabled";
			public const bool   EnabledDefault    = true;
			
			[ConfigurationProperty(FileSetting, DefaultValue=FileDefault, IsRequired=false)]
			public string File
			{
				get { return (string)this[FileSetting]; }
				set { this[FileSetting] = value; }
			}

			[ConfigurationProperty(IntervalSetting, DefaultValue=IntervalDefault, IsRequired=false)]
			public uint Interval
			{
				get {
					// Zero is passed through and only produces an info log; Enabled then reports
					// false. Because the log happens on every read, reading Enabled also logs it.
					var interval = (uint)this[IntervalSetting];
					if (0 == interval) {
						Log.Info ("The stats recording interval is zero (0). The feature will be disabled.");
					}
					return interval;
				}
				set { this[IntervalSetting] = value; }
			}

			[ConfigurationProperty(MaxSizeSetting, DefaultValue=MaxSizeDefault, IsRequired=false)]
			public string MaxSize
			{
				get {
					// Accepts a plain integer, or an integer followed by KB, MB or GB in any case.
					// The original string is returned unconverted, so "512kb" comes back as
					// "512kb". Parse failures and zero fall back to "1MB": "MB" alone is too short
					// for the suffix branch and then fails as a plain number, "0GB" parses to
					// zero, and "1.5MB" fails ulong parsing.
					var stringValue = (string)this[MaxSizeSetting];
					ulong value  = 0;
					var signalBadValue = false;
					if ((stringValue.Length > 2) &&
					    // Strings.Length is UTF-16 symbols processed, not Unicode codepoints.
					    (stringValue.EndsWith("KB", StringComparison.OrdinalIgnoreCase) ||
					     stringValue.EndsWith("MB", StringComparison.OrdinalIgnoreCase) ||
					     stringValue.EndsWith("GB", StringComparison.OrdinalIgnoreCase))) {
						if (!ulong.TryParse(stringValue.Substring(0, stringValue.Length - 2), out value)) {
							signalBadValue = true;
						}
					} else if (!ulong.TryParse(stringValue, out value)) {
						signalBadValue = true;
					}
				
					if (signalBadValue || 0 == value) {
						stringValue = MaxSizeDefault;
						Log.InfoFormat ("The configuration value for stats \"{0}\" is invalid. Setting to the default {1}.", MaxSizeSetting, stringValue);
					}
					return stringValue;
				}
				set { this[MaxSizeSetting] = value; }
			}

			[ConfigurationProperty(MaxBackupsSetting, DefaultValue=MaxBackupsDefault, IsRequired=false)]
			public int MaxBackups
			{
				get { return (int)this[MaxBackupsSetting]; }
				set { this[MaxBackupsSetting] = value; }
			}

			[ConfigurationProperty(EnabledSetting, DefaultValue=EnabledDefault, IsRequired=false)]
			public bool Enabled
			{
				// True only when the interval is non-zero and the enabled flag is set; Interval is
				// checked first, so a zero interval decides the result without reading the flag.
				get { return (0 != Interval && (bool)this[EnabledSetting]); }
				set { this[EnabledSetting] = value; }
			}
		}
	}
}
