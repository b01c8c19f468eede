namespace CacheServer
{
    using System;

    /// <summary>
    /// Class representing a hash-related exception
    /// </summary>
    public class HashParseException : CacheServerException
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        public HashParseException(string message) : base(message)
        {
        }
    }
}
