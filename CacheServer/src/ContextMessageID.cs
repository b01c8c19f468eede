namespace CacheServer
{
    using System;
    using EPSecLib;

    /// <summary> 
    /// This enum contains the available PlainContext protocol message IDs, 
    /// to be used with the PlainContext Data Structure. 
    /// </summary> 
    public enum ContextMessageID : byte
    {
        /// <summary> 
        /// End of Data message ID (0).
        /// </summary> 
        END_OF_DATA = 0,

        /// <summary> 
        /// Request Hash message ID (1).
        /// </summary> 
        REQUEST_HASH = 1,

        /// <summary> 
        /// Request Def message ID (2).
        /// </summary> 
        REQUEST_DEF = 2,

        /// <summary> 
        /// Submit Hash message ID (3).
        /// </summary> 
        SUBMIT_HASH = 3,

        /// <summary> 
        /// Submit Def message ID (4).
        /// </summary> 
        SUBMIT_DEF = 4,

        /// <summary> 
        /// Result message ID (5).
        /// </summary> 
        RESULT = 5,

        /// <summary>
        /// Threat Type message ID (6).
        /// </summary> 
        THREAT_TYPE = 6,

        /// <summary> 
        /// Threat Name message ID (7).
        /// </summary> 
        THREAT_NAME = 7,

        /// <summary> 
        /// Voted message ID (8).
        /// </summary> 
        VOTED = 8,
    }
}
