namespace CacheServer
{
    /// <summary>
    /// Interface for performance counter in Cache Server
    /// </summary>
    public interface ICachePerformanceCounter
    {
        /// <summary>
        /// Set the value of the performance counter
        /// </summary>
        long Value { get; set; }

        /// <summary>
        /// Returns the name of the counter
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the category of the counter
        /// </summary>
        string Category { get; }

        /// <summary>
        /// Return the machine name that the performance counter resides
        /// </summary>
        string MachineName { get; }

        /// <summary>
        /// Increments the value of the counter by 1.
        /// </summary>
        /// <returns>The newly incremented value.</returns>
        long Increment();

        /// <summary>
        /// Decrements the value of the counter by 1.
        /// </summary>
        /// <returns>The newly decremented value.</returns>
        long Decrement();
    }
    /// <summary>
    /// Interface for N-day counter in Cache Server
    /// </summary>
    public interface ICachePerformanceNDayCounter : ICachePerformanceCounter
    {
        /// <summary>
        /// Rotate the performance counter by a day. This will move the current value in the current counter to the next day's counter, then zero out the current counter.
        /// </summary>
        void RolloverDay();
    }
}
