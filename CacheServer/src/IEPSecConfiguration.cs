namespace CacheServer
{
    /// <summary>
    /// The interface for EPSecConfiguration class
    /// </summary>
    public interface IEPSecConfiguration
    {
        /// <summary>
        /// Returns the name of the AI port to connect to
        /// </summary>
        string Port { get; }

        /// <summary>
        /// Returns the directory path for temporary file
        /// </summary>
        string TempPath { get; }

        /// <summary>
        /// Returns the vendor for this application. This is used to identify the correct dat set in the Tag area.
        /// </summary>
        string VendorID { get; }

        /// <summary>
        /// Returns the number of worker threads to use. This value is used by the EPSec libarary.
        /// </summary>
        string NumThreads { get; }

        /// <summary>
        /// Returns maximum number of events per call.
        /// </summary>
        string MaxEvents { get; }

        /// <summary>
        /// Returns the name of the NSX host-ip virtual nic 
        /// </summary>
        string Interface { get; }

    }
}
