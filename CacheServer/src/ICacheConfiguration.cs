namespace CacheServer
{
    /// <summary>
    /// Interface for the cache configuration class
    /// </summary>
    public interface ICacheConfiguration
    {
        /// <summary>
        /// Returns the initial capacity of the hash table (number of buckets) defined in configuration properties
        /// </summary>
        uint InitialCapacity { get; }

        /// <summary>
        /// Returns the GUID of the agent to be able to store in the appliance
        /// </summary>
        string GUID { get; }

        /// <summary>
        /// Returns minimum votes needed before entry is accepted into the cache defined in configuration properties
        /// </summary>
        byte MinimumVotesNeeded { get; }

        /// <summary>
        /// Returns timer interval for cleaning cache
        /// </summary>
        uint CacheCleanupTimerInterval { get; }

        /// <summary>
        /// Returns maximum number of bytes that the memory cache can hold
        /// </summary>
        ulong MaximumMemoryUsage { get; }

        /// <summary>
        /// Returns maximum number of entries that can be in the cache at any givin time
        /// </summary>
        ulong MaximumCacheEntries { get; }

        /// <summary>
        /// Returns number of entries that should be removed if cache needs to free upentries
        /// </summary>
        uint CacheReductionAmount { get; }

        /// <summary>
        /// Returns concurrency level used in the underlying concurrent hash table
        /// </summary>
        uint ConcurrencyLevel { get; }
    }
}
