namespace CacheServer
{
    using System;

    /// <summary>
    /// Class representing a defintion-related exception
    /// </summary>
    public class DefinitionParseException : CacheServerException
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        public DefinitionParseException(string message) : base(message)
        {
        }
    }
}
