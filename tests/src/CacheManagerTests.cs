/*
 * Exercises CacheManager lookups, pruning by age down to the entry limit, the guard against
 * overlapping cleans, and CacheServer's timer-driven cleaning. The tests check the static
 * CachePerformance counters. Every config has a threshold of one vote, so each AddVote or Submit
 * makes an entry clean at once.
 */
using System;
using System.Reflection;
using System.Threading;
using CacheServer;
using Xunit;

namespace VSICTests
{
    public class CacheManagerTests
    {
        /// <summary>
        /// Formats n as 64 zero-padded hex digits, which gives a distinct hash string per number.
        /// </summary>
        static Hash HashOf(int n) { return new Hash(n.ToString("x64")); }

        static CacheConfigurationSection.CacheConfigurationElement Config(ulong maxEntries, uint pruneSize = 10)
        {
            var config = CacheEntryTests.Config(1);
            config.MaximumCacheEntries = maxEntries;
            config.CacheReductionAmount = pruneSize;
            config.InitialCapacity = 64;
            return config;
        }

        [Fact]
        public void FoundOnlyAfterAVoteForTheSameOrANewerDefinition()
        {
            var cache = new CacheManager(Config(0));
            var voter = new CacheEntryTests.Voter("a");
            Assert.False(cache.FindEntry(HashOf(1), (DefinitionVersion)10L));
            Assert.True(cache.AddVote(HashOf(1), (DefinitionVersion)10L, voter));
            Assert.True(cache.FindEntry(HashOf(1), (DefinitionVersion)10L));
            Assert.True(cache.FindEntry(HashOf(1), (DefinitionVersion)9L));
            Assert.False(cache.FindEntry(HashOf(1), (DefinitionVersion)11L));
            // The same voter for the same version adds nothing, so the call returns false and the
            // item count stays at 1.
            Assert.False(cache.AddVote(HashOf(1), (DefinitionVersion)10L, voter));
            Assert.Equal(1, CachePerformance.Counters.Items.Value);
        }

        [Fact]
        public void CleanPrunesTheOldestEntriesUntilUnderTheEntryLimit()
        {
            var cache = new CacheManager(Config(50, 20));
            var voter = new CacheEntryTests.Voter("a");
            for (int i = 0; i < 100; i++)
            {
                cache.AddVote(HashOf(i), (DefinitionVersion)1L, voter);
                // Spaces the insertions in time so that pruning by age removes them in insertion
                // order, lowest numbers first.
                Thread.Sleep(1);
            }
            Assert.True(cache.NeedToClean(false));
            int removed = cache.CleanCache();
            // The expected 58 matches removing 20 percent of the remaining count each round,
            // rounded down: 20 of 100, 16 of 80, 12 of 64 and 10 of 52. That leaves 42, the first
            // count under the limit of 50.
            Assert.Equal(20 + 16 + 12 + 10, removed);
            Assert.Equal(100 - removed, CachePerformance.Counters.Items.Value);
            Assert.False(cache.FindEntry(HashOf(0), (DefinitionVersion)1L));
            Assert.True(cache.FindEntry(HashOf(99), (DefinitionVersion)1L));
            Assert.False(cache.NeedToClean(false));
            Assert.Equal(0, cache.CleanCache());
        }

        [Fact]
        public void CleanReturnsMinusOneWhileAnotherCleanRuns()
        {
            var cache = new CacheManager(Config(1));
            // Calls the private guard directly. Once it returns false, a clean counts as running,
            // so CleanCache answers -1 until DoneCleaning is called.
            var alreadyCleaning = typeof(CacheManager).GetMethod("AlreadyCleaning", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.False((bool)alreadyCleaning.Invoke(cache, null));
            Assert.Equal(-1, cache.CleanCache());
            typeof(CacheManager).GetMethod("DoneCleaning", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cache, null);
            Assert.Equal(0, cache.CleanCache());
        }

        [Fact]
        public void ServerCleansOnItsIntervalAndCountsSubmitsAndRequests()
        {
            var config = Config(10, 50);
            // A short cleanup interval lets the server's own timer do the pruning. The loop below
            // polls for up to 30 × 100 ms.
            config.CacheCleanupTimerInterval = 1;
            var server = new CacheServer.CacheServer(config);
            var voter = new CacheEntryTests.Voter("a");
            for (int i = 0; i < 40; i++)
            {
                Assert.True(server.Submit(voter, (DefinitionVersion)1L, HashOf(i)));
            }
            Assert.True(server.Request((DefinitionVersion)1L, HashOf(39)));
            Assert.Equal(40, CachePerformance.Counters.Submits.Value);
            Assert.Equal(1, CachePerformance.Counters.Requests.Value);
            for (int i = 0; i < 30 && CachePerformance.Counters.Items.Value > 10; i++)
            {
                Thread.Sleep(100);
            }
            // With a reduction of 50, the count goes 40 to 20 to 10. Cleaning stops at 10 because
            // that is no longer over the limit.
            Assert.Equal(10, CachePerformance.Counters.Items.Value);
        }
    }
}
