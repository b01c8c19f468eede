/*
 * Keeps cache statistics in memory. MemoryPerformanceCounter is a single 64-bit value updated with
 * Interlocked operations. NDayCounter sums a rolling window of days: increments go to the current
 * day, completed days sit in a ring buffer, and a shared timer checks the date every 60 seconds
 * and rolls every constructed NDayCounter over when the date changes. CachePerformance is one
 * process-wide instance holding two seven-day counters and three plain ones.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using CacheServerShared;

namespace CacheServer
{
	public class MemoryPerformanceCounter : ICachePerformanceCounter
	{
		long performanceCounter;

		public MemoryPerformanceCounter (string categoryName, string counterName)
		{
			Category = categoryName;
			Name = counterName;
		}



		public long Value
		{
			// Interlocked keeps 64-bit reads and writes atomic on 32-bit platforms too.
			get { return Interlocked.Read (ref performanceCounter); }
			set { Interlocked.Exchange (ref performanceCounter, value); }
		}
		
		public string Name { get; private set; }
		public string Category { get; private set; }
		public string MachineName { get { return Environment.MachineName; } }
		public long Increment () { return Interlocked.Increment (ref performanceCounter); }
		public long Decrement () { return Interlocked.Decrement (ref performanceCounter); }
	}

	public class NDayCounter : ICachePerformanceNDayCounter
	{
		const uint CounterUpdateInterval = 60; // Seconds.
		/// <summary>
		/// Each NDayCounter registers here in its constructor so the timer can roll them all over.
		/// </summary>
		static BlockingCollection<NDayCounter> counters;
		static System.Timers.Timer updateCountersTimer;
		static DateTime cachedDateTime;
		ReaderWriterLockSlim internalLock = new ReaderWriterLockSlim ();
		long[] counter;
		long currentDay;
		int index;
		long subTotal;

		/// <summary>
		/// Runs once, before the type is first used, and starts a timer that fires every 60,000 ms.
		/// </summary>
		static NDayCounter ()
		{
			counters = new BlockingCollection<NDayCounter> ();
			cachedDateTime = DateTime.Now;
			updateCountersTimer = new System.Timers.Timer ();
			updateCountersTimer.Elapsed += new System.Timers.ElapsedEventHandler (OnUpdateCountersTimer);
			updateCountersTimer.Interval = (CounterUpdateInterval * 1000);
			updateCountersTimer.Start ();
		}

		public NDayCounter (int numDays, string categoryName, string counterName)
		{
			if (2 > numDays) {
				throw new InvalidOperationException ("The number of days for the counter must be at least 2.");
			}
			// Holds completed days only, since the current day lives in currentDay; 7 days gives 6
			// slots plus today.
			counter           = new long[numDays-1];
			Category          = categoryName;
			Name              = counterName;
			MachineName       = Environment.MachineName;
			counters.Add(this);
		}

		public string Name { get; private set; }
		public string Category { get; private set; }
		public string MachineName { get; private set; }
		
		public long Value {
			get {
				using (new ReadLock(internalLock)) {
					// Returns subTotal, the sum of completed days, plus today's count; the read
					// lock stops RolloverDay from moving today's count in between.
					return subTotal + Interlocked.Read(ref currentDay);
				}
			}
			// Any assigned value is ignored: every day, the ring index and subTotal are all
			// cleared to zero.
			set {
				using (new WriteLock(internalLock)) {
					Interlocked.Exchange (ref currentDay, 0);
					for(int i = 0; i < counter.Length; ++i) {
						counter [i] = 0;
					}
					index    = 0;
					subTotal = 0;
				}
			}
		}
#region Testing.
		internal static DateTime CachedDateTime { set { cachedDateTime = value; } }
		/// <summary>
		/// Needs no lock, because RolloverDay takes currentDay with Interlocked.Exchange, so each
		/// increment lands in either the closed day or the new one.
		/// </summary>
		public long Increment () { return Interlocked.Increment (ref currentDay); }
		public long Decrement () { throw new NotSupportedException(); }


		/// <summary>
		/// Stores today's count in the slot at index, overwriting the oldest completed day, then
		/// advances index with wraparound: with 6 slots, index 5 writes slot 5 and wraps to 0.
		/// subTotal is then recomputed from all slots.
		/// </summary>
		public void RolloverDay ()
		{
			using(new WriteLock(internalLock)) {
				counter [index] = Interlocked.Exchange (ref currentDay, 0);
				index++;
				if (index == counter.Length) {
					index = 0;
				}
				subTotal = counter.Sum ();
			}
		}

		/// <summary>
		/// Rolls over only when today's date is later than the cached date, so the 60-second ticks
		/// roll each counter once per date change. Tests can set CachedDateTime to an earlier date
		/// to force a rollover.
		/// </summary>
		internal static void OnUpdateCountersTimer(Object source, System.Timers.ElapsedEventArgs e)
		{
			if (0 < DateTime.Compare (DateTime.Now.Date, cachedDateTime.Date)) {
				cachedDateTime = DateTime.Now;
				foreach (var counter in counters) {
					counter.RolloverDay ();
				}
			}
		}
#endregion Testing.
	}


	public sealed class CachePerformance
	{
		static readonly ILog Log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);
		/// <summary>
		/// Created eagerly by the static initializer; the private constructor keeps it the only
		/// instance.
		/// </summary>
		static CachePerformance singleCachePerformance = new CachePerformance();

		public const string CategoryName     = "vShield Shared Insight Cache";
		public const string SubmitCounterName     = "# of Submit Requests in the last 7 days";
		public const string RequestCounterName    = "# of Cache Requests in the last 7 days";
		public const string ItemCounterName       = "# of items in the cache";
		public const string CleanItemCounterName  = "# of clean items in the cache";
		public const string GuestCounterName      = "# of guests";

		CachePerformance ()
		{
			Submits       = new NDayCounter (7, CategoryName, SubmitCounterName);
			Requests      = new NDayCounter (7, CategoryName, RequestCounterName);
			Items         = new MemoryPerformanceCounter (CategoryName, ItemCounterName);
			CleanItems    = new MemoryPerformanceCounter (CategoryName, CleanItemCounterName);
			Guests        = new MemoryPerformanceCounter (CategoryName, GuestCounterName);
		}

		public static CachePerformance Counters { get { return singleCachePerformance; } }

		public ICachePerformanceCounter Submits { get; private set; }
		public ICachePerformanceCounter Requests { get; private set; }
		public ICachePerformanceCounter Items { get; private set; }
		public ICachePerformanceCounter CleanItems { get; private set; }
		public ICachePerformanceCounter Guests { get; private set; }
	}
}
