/*
 * Keeps one CacheEntry per Hash in a ConcurrentDictionary. AddVote adds votes, FindEntry reports
 * clean verdicts, and CleanCache evicts the oldest entries when NeedToClean finds the entry or
 * memory limit exceeded. Adds and lookups hold the read side of pruneLock, while cleaning holds
 * the write side only while copying the dictionary, so adds and lookups run together but pause for
 * that copy. An interlocked flag allows only one clean at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using CacheServerShared;

namespace CacheServer
{
	public class CacheManager : ICacheManager
	{
		/// <summary>
		/// Caps the number of passes in one CleanCache call.
		/// </summary>
		const int MaxNumTriesToClean = 5;

		static readonly ILog Log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		ReaderWriterLockSlim pruneLock = new ReaderWriterLockSlim ();
		/// <summary>
		/// Holds 1 while a clean runs and 0 otherwise; it is changed only through Interlocked in
		/// AlreadyCleaning and DoneCleaning.
		/// </summary>
		int cleaning;

		public CacheManager (ICacheConfiguration configuration)
		{
			Log.Debug ("Creating new CacheManager");

			// CachePerformance.Counters is one process-wide instance, so each new manager resets
			// these shared counters.
			CachePerformance.Counters.Items.Value       = 0;
			CachePerformance.Counters.CleanItems.Value  = 0;
			CachePerformance.Counters.Requests.Value    = 0;
			CachePerformance.Counters.Submits.Value     = 0;

			HashDictionary = new ConcurrentDictionary<Hash, CacheEntry> ((int)configuration.ConcurrencyLevel, (int)configuration.InitialCapacity);
			Configuration = configuration;
			Log.InfoFormat ("cache.prune.size: {0}", configuration.CacheReductionAmount);
			Log.InfoFormat ("cache.mem.usage: {0}", configuration.MaximumMemoryUsage);
			Log.InfoFormat ("cache.clean.interval: {0}", configuration.CacheCleanupTimerInterval);
		}

		ConcurrentDictionary<Hash, CacheEntry> HashDictionary { get; set; }
		ICacheConfiguration Configuration { get; set; }
		
		/// <summary>
		/// GetOrAdd may run the factory even when another thread stores the same key first, so
		/// addedItem records the entry this call built. If the stored entry is that one, it was
		/// constructed with this vote and the call returns true. Otherwise any unused entry is
		/// disposed, and the vote goes to the stored entry, whose Vote result is returned.
		/// </summary>
		public bool AddVote (Hash hash, DefinitionVersion rev, CacheEntry.IVoter client)
		{
			CacheEntry currentOrAddedItem = null;
			CacheEntry addedItem          = null;
			using (new ReadLock(pruneLock)) {
				currentOrAddedItem = HashDictionary.GetOrAdd (hash,
					key => {
						Log.DebugFormat ("Creating Entry: hash = {0} / def = {1} / id = {2}", hash, rev, client);
						return addedItem = new CacheEntry (Configuration, rev, client);
					});
			}

			// Check if an item was added, and update the statistics, or dispose of an unused CacheEntry.
			if (!ReferenceEquals (addedItem, currentOrAddedItem)) {
				if (null != addedItem) {
					Log.DebugFormat ("Unused Entry: hash = {0} / def = {1} / id = {2}", hash, rev, client);
					addedItem.Dispose ();
				}
				Log.DebugFormat ("Voting Entry: hash = {0} / def = {1} / id = {2}", hash, rev, client);
				return currentOrAddedItem.Vote (rev, client);
			} else {
				Log.DebugFormat ("Added Entry: hash = {0} / def = {1} / id = {2}", hash, rev, client);
				return true;
			}
		}


		/// <summary>
		/// Returns true only when the hash is present and its entry has been voted clean for rev;
		/// the lock covers only the lookup.
		/// </summary>
		public bool FindEntry (Hash hash, DefinitionVersion rev)
		{
			Log.DebugFormat ("Finding Entry: hash = {0} / def = {1}", hash, rev);
			bool exists = false;
			CacheEntry item = null;
			using (new ReadLock(pruneLock)) {
				exists = HashDictionary.TryGetValue (hash, out item);
			}

			if (exists) {
				if (item.HasBeenVotedClean (rev)) {
					Log.Debug ("The definition version has been voted clean.");
					return true;
				}
				Log.Debug ("The definition version has NOT been voted clean.");
				return false;
			}
			Log.Debug ("Item is NOT in the cache.");
			return false;
		}

		/// <summary>
		/// Returns -1 if another clean is already in progress, or the number of items removed.
		/// </summary>
		public int CleanCache ()
		{
			// The check also sets the flag, so every path past it must reach DoneCleaning in the
			// finally block.
			if (AlreadyCleaning ()) {
				Log.Debug ("Cache clean already in progress.");
				return -1;
			}
			
			var itemsRemoved = 0;
			try {
				Log.Verbose ("Checking if cache needs cleaning.");
				// The first pass calls NeedToClean(false), which answers without forcing a
				// collection; later passes call it with true, so a full collection runs before
				// memory counts as still too high.
				for (int numTries = 0; numTries < MaxNumTriesToClean && NeedToClean (0 != numTries); ++numTries) {
					var cacheSize = HashDictionary.Count;
					// Integer percentage: 2,000 entries at 10 percent gives 200, while fewer than
					// 10 entries at 10 percent gives 0 and nothing is removed.
					var numItemsToRemove = cacheSize * (int)Configuration.CacheReductionAmount / 100;
					Log.DebugFormat ("Cache contains {0} entries", cacheSize);
					if (0 < numItemsToRemove) {
						Log.InfoFormat ("Starting cache clean of {0} items", numItemsToRemove);
						KeyValuePair<Hash, CacheEntry>[] currentElements = null;
						// The write lock holds off AddVote and FindEntry only while the snapshot
						// is copied. Sorting and removal run unlocked, so an entry already removed
						// by then makes TryRemove return false and is skipped.
						using (new WriteLock(pruneLock)) {
							currentElements = HashDictionary.ToArray ();
						}
						IEnumerable<KeyValuePair<Hash, CacheEntry>> sortedElements = 
							from key in currentElements
							orderby key.Value.TimeStamp ascending
							select key;
						var elementsToRemove = sortedElements.Take (numItemsToRemove);

						foreach (var element in elementsToRemove) {
							CacheEntry removeEntry = null;
							if (HashDictionary.TryRemove (element.Key, out removeEntry)) {
								removeEntry.Dispose ();
							}
						}
						Log.Info ("Completed cache clean");
					}
					// The total counts the planned removals per pass, not the confirmed TryRemove
					// results.
					itemsRemoved += numItemsToRemove;
				}
			} finally {
				Log.VerboseFormat ("Cache now contains {0} entries", HashDictionary.Count);
				DoneCleaning ();
			}
			return itemsRemoved;
		}

		/// <summary>
		/// With MaximumCacheEntries non-zero, only the entry count is compared. With 0, the managed
		/// heap size is compared with MaximumMemoryUsage: clean=false returns true on the first
		/// over-limit reading, while clean=true forces a full collection and returns true only if
		/// memory is still over.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization",
		                                                 "CA1303:Do not pass literals as localized parameters",
		                                                 MessageId="log4net.ILog.InfoFormat(System.String,System.Object,System.Object)",
		                                                 Justification="Debug message.")]
		public bool NeedToClean (bool clean)
		{
			if (0 != Configuration.MaximumCacheEntries) {
				Log.VerboseFormat ("Total cache entries: {0}", HashDictionary.Count);
				return ((ulong)HashDictionary.Count > Configuration.MaximumCacheEntries);
			} else {
				var totalMemoryUsed = GC.GetTotalMemory (false);
				if ((ulong)totalMemoryUsed > Configuration.MaximumMemoryUsage) {
					if (!clean) { return true; } // For NeedToClean checks from outside clean.
					Log.DebugFormat ("Total memory: {0}", totalMemoryUsed);
					Log.Debug ("Over the maximum memory usage, forcing garbage collection and checking again.");
					if ((ulong)GC.GetTotalMemory (true) > Configuration.MaximumMemoryUsage) {
						Log.Debug ("Finished garbage collection, still over the maximum memory usage.");
						return true;
					}
				} else {
					Log.VerboseFormat ("Total memory: {0}", totalMemoryUsed);
				}
			}
			return false;
		}

		internal bool AlreadyCleaning ()
		{
			// Interlocked.Exchange writes 1 and returns the prior value in one atomic step, so
			// only a caller that finds 0 goes on to clean.
			return 1 == Interlocked.Exchange (ref cleaning, 1);
		}


		/// <summary>
		/// Must follow every AlreadyCleaning call that returned false; otherwise later cleans are
		/// refused.
		/// </summary>
		internal void DoneCleaning ()
		{
			Interlocked.Exchange (ref cleaning, 0);
		}
	}
}
