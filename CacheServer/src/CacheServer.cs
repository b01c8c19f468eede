/*
 * Wraps a cache manager behind submit and request calls, counts each call in performance counters,
 * and runs a periodic cleanup. The configuration is settled first, falling back to the
 * configuration section when none is passed, because both the cache manager and the timer interval
 * are built from it. The timer then calls the cleanup handler on its own schedule, so cleanup can
 * run alongside submits and requests.
 */
using System;
using System.Reflection;
using System.Timers;
using log4net;

namespace CacheServer
{
  public class CacheServer : ICacheServer
  {
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private Timer cacheCleanupTimer;

    public CacheServer(ICacheConfiguration config = null)
    {
      log.Debug("Creating new CacheServer");
      Configuration = config;
      if (Configuration == null)
      {
        var configurationSection = CacheConfigurationSection.Get();
        Configuration = configurationSection.Cache;
      }
      Cache = new CacheManager(Configuration);

      cacheCleanupTimer = new Timer();
      cacheCleanupTimer.Elapsed += OnCacheCleanupTimer;
      // The configured interval is in seconds and Timer takes milliseconds, so 30 becomes 30000.
      cacheCleanupTimer.Interval = Configuration.CacheCleanupTimerInterval * 1000;
      cacheCleanupTimer.Start();
    }

    ~CacheServer()
    {
      if (cacheCleanupTimer != null)
      {
        cacheCleanupTimer.Stop();
      }
    }

    public ICacheManager Cache { get; internal set; }
    public ICacheConfiguration Configuration { get; private set; }

    /// <summary>
    /// Static, so replacing it changes logging for every instance and for the cleanup handler.
    /// </summary>
    internal static ILog Log
    {
      get
      {
        return log;
      }
      set
      {
        log = value;
      }
    }

    /// <summary>
    /// Submit an entry into the cache. Originating client becomes a voter
    /// for the hash.
    /// </summary>
    public bool Submit(CacheEntry.IVoter clientid, DefinitionVersion def, Hash hash)
    {
      log.DebugFormat("Submitting cache entry rev = {0} / hash = {1} / id = {2}", def, hash, clientid);
      var result = Cache.AddVote(hash, def, clientid);
      // The counter is bumped only after AddVote returns, so a call that throws is not counted.
      CachePerformance.Counters.Submits.Increment();
      return result;
    }

    /// <summary>
    /// Request the entry for a hash. Returns whether the cache
    /// holds an entry for it.
    /// </summary>
    public bool Request(DefinitionVersion revision, Hash hash)
    {
      log.DebugFormat("Requesting cache entry rev = {0} / hash = {1}", revision, hash);
      var result = Cache.FindEntry(hash, revision);

      // As with submits, a lookup that throws leaves this counter unchanged.
      CachePerformance.Counters.Requests.Increment();

      return result;
    }

    internal void OnCacheCleanupTimer(object source, ElapsedEventArgs e)
    {
      // Exceptions are caught and logged with type and message, so a failing cleanup is recorded
      // and the handler returns normally.
      try
      {
        Cache.CleanCache();
      }
      catch (Exception ex)
      {
        log.ErrorFormat("Exception thrown while cleaning cache: {0}:{1}", ex.GetType(), ex.Message);
      }
    }

  }
}
