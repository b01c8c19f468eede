namespace CacheServer
{
    /// <summary>
    /// Interface for partial CacheServer implementation.
    /// </summary>
    /// <remarks>
    /// The interface should allow us to test specific sections of the code
    /// without requiring some other component.
    ///</remarks>
    public interface ICacheServer
    {
        /// <summary>
        /// Returns the cache manager
        /// </summary>
        ICacheManager Cache { get; }

        /// <summary>
        /// Returns the cache configuration
        /// </summary>
        ICacheConfiguration Configuration { get; }

        /// <summary>
        /// Submits a hash for a definition version on behalf of a client
        /// </summary>
        /// <param name="clientid">The submitting voter</param>
        /// <param name="def">Definition version</param>
        /// <param name="hash">Hash being submitted</param>
        /// <returns>Result of the submission</returns>
        bool Submit(CacheEntry.IVoter clientid, DefinitionVersion def, Hash hash);

        /// <summary>
        /// Requests a hash for a definition version
        /// </summary>
        /// <param name="revision">Definition version</param>
        /// <param name="hash">Hash being requested</param>
        /// <returns>Result of the request</returns>
        bool Request(DefinitionVersion revision, Hash hash);
    }
}
