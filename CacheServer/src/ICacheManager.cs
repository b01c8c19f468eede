namespace CacheServer
{
    /// <summary>
    /// Interface to the CacheManager class
    /// </summary>
    public interface ICacheManager
    {
        /// <summary>
        /// Adds a vote to the hash located in the cache database
        /// </summary>
        /// <param name="hash">Hash to add the vote to in the cache</param>
        /// <param name="def">Definition to add to the cache</param>
        /// <param name="client">The voter</param>
        /// <returns>True if vote was counted (client did not vote before and hash-def pair is in the cache) else false</returns>
        bool AddVote(Hash hash, DefinitionVersion def, CacheEntry.IVoter client);

        /// <summary>
        /// Find a row in the cache hash table corresponding to the hash.
        /// </summary>
        /// <param name="hash">Hash class instance to search the cache</param>
        /// <param name="def">Definition version of the entry</param>
        /// <returns>true if hash is present</returns>
        bool FindEntry(Hash hash, DefinitionVersion def);

        /// <summary>
        /// Remove entries from the cache.
        /// </summary>
        /// <returns>Number of removed entries</returns>
        int CleanCache();
    }
}
