namespace CacheServer
{
    /// <summary>
    /// Interface the StatsConfiguration class
    /// </summary>
    public interface IStatsConfiguration
    {
        /// <summary>
        /// Returns the name of the file to write the performance statistics
        /// </summary>
        string File { get; }

        /// <summary>
        /// Returns the frequency in seconds that the performance statistics are logged
        /// </summary>
        uint Interval { get; }

        /// <summary>
        /// Returns the maximum size (in KB) of each file before rolling over
        /// </summary>
        string MaxSize { get; }

        /// <summary>
        /// Returns the number of log formats to keep around before overwriting
        /// </summary>
        int MaxBackups { get; }

        /// <summary>
        /// Returns true if the logging of the statistics is enabled
        /// </summary>
        bool Enabled { get; }
    }
}
