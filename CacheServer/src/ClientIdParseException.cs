namespace CacheServer
{
    using System;

    /// <summary>
    /// Class representing a ClientId-related exception
    /// </summary>
    public class ClientIdParseException : CacheServerException
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception that occured</param>
        public ClientIdParseException(string message, Exception innerException) : base(message, innerException)
        {
        }

    }
}
