using System;
using System.Collections.Generic;

namespace CacheServer
{
    public class CacheEntry : IDisposable
    {
        private static readonly List<IVoter> DISPOSED = new List<IVoter>();
        /// <summary>
        /// Votes are deduplicated with List.Contains, which relies on this equality.
        /// </summary>
        public interface IVoter : IEquatable<IVoter>
        {
            /// <summary>
            /// This function exists for logging/debugging/error messages only.
            /// </summary>
            String ToString();
        }

        /// <summary>
        /// The first vote comes with construction. With a threshold of 1 or less the entry starts
        /// clean (votes stays null); otherwise this client is the first recorded vote.
        /// </summary>
        public CacheEntry(ICacheConfiguration configuration, DefinitionVersion definitionVersion, IVoter client) :
            this(configuration, (long)definitionVersion,
                 -1, DateTime.UtcNow)
        {
            if (null == client)
            {
                throw new ArgumentNullException("The client reference is NULL!");
            }

            // minimumVotesNeeded is set by the private constructor chained above, so it is already
            // read from configuration here.
            if (minimumVotesNeeded > 1)
            {
                votes = new List<IVoter>();
                votes.Add(client);
            }
            else
            {
                CachePerformance.Counters.CleanItems.Increment();
            }
            CachePerformance.Counters.Items.Increment();
        }

        private CacheEntry(ICacheConfiguration configuration, long definitionVersion, long lastCleanDefinitionVersion, DateTime timeStamp)
        {
            minimumVotesNeeded = configuration.MinimumVotesNeeded;
            this.definitionVersion = definitionVersion;
            this.lastCleanDefinitionVersion = lastCleanDefinitionVersion;
            this.TimeStamp = timeStamp;
        }

        public DateTime TimeStamp
        {
            get
            {
                // The entry locks on itself; Vote and HasBeenVotedClean rely on this lock being
                // reentrant when they read these properties.
                lock (this)
                {
                    return timeStamp;
                }
            }
            private set
            {
                lock (this)
                {
                    timeStamp = value;
                }
            }
        }

        public bool Clean
        {
            get
            {
                lock (this)
                {
                    // A disposed entry holds the shared DISPOSED list, so it never reports clean.
                    return null == votes;
                }
            }
        }

        public bool Disposed
        {
            get
            {
                lock (this)
                {
                    return object.ReferenceEquals(votes, DISPOSED);
                }
            }
            internal set
            {
                lock (this)
                {
                    if (value)
                    {
                        // DISPOSED is a shared sentinel compared by reference; nothing may ever
                        // add to it.
                        votes = DISPOSED;
                    }
                    else
                    {
                        throw new InvalidOperationException("Disposed cannot be set to false.");
                    }
                }
            }
        }

        /// <summary>
        /// A vote may not reach the cache for two main reasons: 
        /// 1) CleanEntry interface not defined to govern server submission.
        /// 2) A client is 'un-lucky'.  
        /// </summary>
        public bool Vote(DefinitionVersion definitionVersion, IVoter client)
        {
            if (null == client)
            {
                throw new ArgumentNullException("client", "The client reference is NULL.");
            }

            lock (this)
            {
                if (Disposed)
                {
                    return false;
                }

                // Captured before votes is replaced below, since the branches need the state from
                // before this vote.
                bool cleanNow = Clean;

                // Votes under an older definition are ignored and leave the entry unchanged.
                if ((long)definitionVersion < this.definitionVersion)
                {
                    //... the client is sending an older definition for some reason...
                    //... server may have picked up a bad cache entry from a rouge client or
                    //... there are definitions coming out soon that some guests haven't been
                    //... updated with yet. Treat this vote as an anonymous vote for the client.
                    return false;
                }
                // If this vote is for a definition that the server already has cached,
                // and the server has already received enough affirmative votes that
                // the item was previously considered clean.
                // NOTE: The SAV will resend the vote.
                if ((long)definitionVersion == this.definitionVersion)
                {
                    //... If the item has been marked clean, the vote is already registered,
                    //... The server will return OK.
                    if (cleanNow)
                    {
                        return false;
                    }
                    // If the server has already recorded a vote from this client,
                    // the vote will not be recorded.
                    // This means the client is probably re-registering a result because the server crashed, 
                    // or the server can fail to record a vote because EP code sucks and sometimes resends
                    // the last vote.
                    if (votes.Contains(client))
                    {
                        return false;
                    }

                    //... the count +1 is recording this current vote...
                    if (votes.Count + 1 < minimumVotesNeeded)
                    {
                        //... record the vote.
                        votes.Add(client);
                    }
                    else
                    {
                        //We reached the vote count
                        votes = null;
                        // Becoming clean restarts the age-out timer.
                        this.TimeStamp = DateTime.UtcNow;
                        CachePerformance.Counters.CleanItems.Increment();
                    }
                }
                else // STALE cleans must be re-voted
                {
                    if (cleanNow)
                    {
                        // Remembers the newest version that was clean so HasBeenVotedClean can
                        // still accept lookups at or below it while re-voting.
                        lastCleanDefinitionVersion = this.definitionVersion;
                    }
                    // With a threshold of 1 or less votes stays null, so the entry stays clean
                    // under the newer version and the counter is left alone.
                    if (minimumVotesNeeded > 1)
                    {
                        if (cleanNow)
                        {
                            CachePerformance.Counters.CleanItems.Decrement();
                        }
                        votes = new List<IVoter>();
                        votes.Add(client);
                    }
                    this.definitionVersion = (long)definitionVersion;
                }
                return true;
            } //End Lock
        }

        /// <summary>
        /// This functions role is to determine if a cache hit should continue to be
        /// timed out, or if the results should be disposed.
        /// </summary>
        public bool HasBeenVotedClean(DefinitionVersion definitionVersion)
        {
            lock (this)
            {
                // A lookup with a newer definition than the entry has seen is never a hit.
                if ((long)definitionVersion > this.definitionVersion)
                {
                    return false;
                }
                else if (!Clean)
                {    //If we are on the same definition, we can also be in a "bad" configuration.
                    if ((long)definitionVersion == this.definitionVersion)
                    {
                        return false;
                    }
                    //If the version previously voted clean isn't the same as the one requested
                    //it isn't good enough.
                    else if ((long)definitionVersion > lastCleanDefinitionVersion)
                    {
                        return false;
                    }
                }
                //Note:
                // If the server got the version it was looking for
                // OR
                // If it got an older signature
                // we will reset the timer on this MRU result.
                TimeStamp = DateTime.UtcNow;
            }
            return true;
        }

        public void Dispose()
        {
            // A second call finds the entry disposed and leaves the counters alone.
            lock (this)
            {
                if (Disposed)
                {
                    return;
                }
                CachePerformance.Counters.Items.Decrement();
                if (Clean)
                {
                    CachePerformance.Counters.CleanItems.Decrement();
                }
                Disposed = true;
            }
        }

        private DateTime timeStamp;
        private long definitionVersion;
        private long lastCleanDefinitionVersion;
        /// <summary>
        /// A list of clients that have voted for the cache entry being clean.
        /// It is also the identifier to determine if votes are being tallied
        /// or if this entry is voted clean.
        /// </summary>
        /// <remarks>
        /// Once the item is voted clean, we set 'votes' to null.
        /// Thus this object can also be used to determine if this entry is
        /// valid, and can be voted on following functions.
        /// 
        /// The only way this object should be null is if the object is clean.
        /// i.e. when the object is in flux, and the votes are being tabulated, it
        ///      should NEVER be null.
        /// </remarks>
        private List<IVoter> votes;
        private byte minimumVotesNeeded;
    }
}
