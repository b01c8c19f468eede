namespace CacheServer
{
    using System;
    using EPSecLib;

    /// <summary>
    /// Interface for the GuestLibrary class
    /// </summary>
    public interface IGuestLibrary
    {
        /// <summary>
        ///  Adds a VM to the hash table.
        /// </summary>
        /// <param name="vmHandle">VM handle for the new VM that has been attached.</param>
        /// <remarks>
        /// Adds a VM to the hash table using the reference as the key / data element.
        /// </remarks>
        /// <return> 
        ///     The 'GuestVM' object, if create else null
        /// </return> 
        GuestVM Add(IEPSecVmHandle vmHandle);

        /// <summary>
        /// Removes a VM from the hash table.
        /// </summary>
        /// <param name="vmHandle">VM handle for the VM being detached.</param>
        /// <param name="data">Reference to the VM that is to be removed.</param>
        /// <remarks>
        /// Removes a VM from the hash table looking it up based on the vmHandle or by 
        /// the reference if provided. The vmHandle and data can cross-reference to each other.
        /// </remarks>
        /// <return> 
        ///     The 'GuestVM' object, if remove else null
        /// </return> 
        GuestVM Remove(IEPSecVmHandle vmHandle, IntPtr data);

        /// <summary>
        /// Performs a Get operation from the dictionary given an instance of our data element.
        /// </summary>
        /// <param name="data">The reference that was returned by the 'Add' operation.</param>
        /// <returns>
        ///     The 'GuestVM' object, if found else null
        /// </returns>
        GuestVM Get(IntPtr data);
    }
}
