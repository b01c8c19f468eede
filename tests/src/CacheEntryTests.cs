/*
 * Checks CacheEntry's voting rules. The constructor counts the creating voter's vote. Equal voters
 * count once. An entry turns clean once the threshold is met for a definition version. A vote for
 * an older version is refused, while a newer version restarts the count and leaves the older clean
 * version answering. A disposed entry is never clean and refuses votes.
 */
using CacheServer;
using Xunit;

namespace VSICTests
{
    public class CacheEntryTests
    {
        /// <summary>
        /// Equality goes by name only, so a new Voter("a") counts as the same voter as an earlier
        /// one.
        /// </summary>
        internal class Voter : CacheEntry.IVoter
        {
            private readonly string name;
            public Voter(string name) { this.name = name; }
            public bool Equals(CacheEntry.IVoter other) { return other is Voter v && v.name == name; }
            public override string ToString() { return name; }
        }

        /// <summary>
        /// Shared with the other test classes so that they build entries with a given vote
        /// threshold.
        /// </summary>
        internal static CacheConfigurationSection.CacheConfigurationElement Config(byte votes)
        {
            return new CacheConfigurationSection.CacheConfigurationElement { MinimumVotesNeeded = votes };
        }

        static DefinitionVersion Def(long version) { return (DefinitionVersion)version; }

        [Fact]
        public void EntryTurnsCleanAtTheVoteThresholdAndIgnoresRepeatVoters()
        {
            var a = new Voter("a");
            // The creator counts as the first vote. With a threshold of 3: a repeat vote from a is
            // refused, b makes 2 (accepted, still not clean), c makes 3 (clean), and d comes after
            // the entry is clean and is refused.
            var entry = new CacheEntry(Config(3), Def(100), a);
            Assert.False(entry.Clean);
            Assert.False(entry.Vote(Def(100), new Voter("a")));
            Assert.True(entry.Vote(Def(100), new Voter("b")));
            Assert.False(entry.HasBeenVotedClean(Def(100)));
            Assert.True(entry.Vote(Def(100), new Voter("c")));
            Assert.True(entry.Clean);
            Assert.True(entry.HasBeenVotedClean(Def(100)));
            Assert.False(entry.Vote(Def(100), new Voter("d")));
        }

        [Fact]
        public void OlderDefinitionVotesAreIgnoredAndNewerOnesRestartTheVote()
        {
            var entry = new CacheEntry(Config(2), Def(100), new Voter("a"));
            Assert.True(entry.Vote(Def(100), new Voter("b")));
            Assert.True(entry.Clean);

            Assert.False(entry.Vote(Def(99), new Voter("c")));
            Assert.True(entry.Clean);

            // Version 200 is newer than 100, so c's vote is accepted and counting starts over,
            // leaving the entry not clean until 200 gets its own votes.
            Assert.True(entry.Vote(Def(200), new Voter("c")));
            Assert.False(entry.Clean);
            // The older clean version still answers while the newer one is voted on.
            Assert.True(entry.HasBeenVotedClean(Def(100)));
            Assert.True(entry.HasBeenVotedClean(Def(50)));
            Assert.False(entry.HasBeenVotedClean(Def(150)));
            Assert.False(entry.HasBeenVotedClean(Def(200)));
            Assert.False(entry.HasBeenVotedClean(Def(300)));
        }

        [Fact]
        public void SingleVoteEntryIsCleanAtOnceAndStaysCleanForNewerDefinitions()
        {
            // A threshold of 1 makes the creator's vote enough on its own. The same voter may vote
            // again for the newer version 101, which is then clean at once.
            var entry = new CacheEntry(Config(1), Def(100), new Voter("a"));
            Assert.True(entry.Clean);
            Assert.False(entry.HasBeenVotedClean(Def(101)));
            Assert.True(entry.Vote(Def(101), new Voter("a")));
            Assert.True(entry.HasBeenVotedClean(Def(101)));
        }

        [Fact]
        public void DisposedEntryTakesNoVotes()
        {
            var entry = new CacheEntry(Config(2), Def(100), new Voter("a"));
            entry.Dispose();
            Assert.True(entry.Disposed);
            Assert.False(entry.Clean);
            Assert.False(entry.Vote(Def(100), new Voter("b")));
        }
    }
}
