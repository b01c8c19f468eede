/*
 * Tests GuestContextHandler's answers to hash submits and requests against a cache needing two
 * votes. It also checks that out-of-range configuration values fall back to defaults and how
 * NDayCounter sums a rolling window of days.
 */
using System;
using CacheServer;
using EPSecLib;
using Xunit;

namespace VSICTests
{
    public class GuestAndConfigurationTests
    {
        static GuestVM Guest(string uuid)
        {
            return new GuestVM(new EPSecVMId { uuid = new Guid(uuid), confPath = "/vmfs/" + uuid });
        }

        /// <summary>
        /// Sends one hash request for a fixed hash with definition version (year, 1, 1, revision).
        /// It asserts that a submit is answered with SUBMIT_RESPONSE and a request with
        /// REQUEST_RESPONSE, then returns the result.
        /// </summary>
        static GuestProtocol.FileResult Answer(GuestContextHandler handler, ICacheServer server, GuestVM guest, GuestProtocol.ContextMessageType type, int year, uint revision)
        {
            var request = new GuestProtocol.HashRequest
            {
                TypeInfo = { ProtocolVersion = 1, Type = type },
                Hash = new Hash(new string('c', 64)).Bytes,
                DefVersion = new PackedDefinitionVersion(year, 1, 1, revision),
            };
            var response = (GuestProtocol.HashResponse)handler.ProcessRequest(guest, server, null, request);
            Assert.Equal(type == GuestProtocol.ContextMessageType.SUBMIT ? GuestProtocol.ContextMessageType.SUBMIT_RESPONSE : GuestProtocol.ContextMessageType.REQUEST_RESPONSE, response.TypeInfo.Type);
            return response.Result;
        }

        [Fact]
        public void SubmitsAreVotedPerGuestAndRequestsAnswerGoodOnlyWhenClean()
        {
            var handler = new GuestContextHandler();
            var server = new CacheServer.CacheServer(CacheEntryTests.Config(2));
            var one = Guest("00000000000000000000000000000001");
            var two = Guest("00000000000000000000000000000002");
            var submit = GuestProtocol.ContextMessageType.SUBMIT;
            var request = GuestProtocol.ContextMessageType.REQUEST;

            Assert.Equal(GuestProtocol.FileResult.UNKOWN, Answer(handler, server, one, request, 2020, 1));
            Assert.Equal(GuestProtocol.FileResult.VOTED, Answer(handler, server, one, submit, 2020, 1));
            // A new GuestVM with the same uuid counts as the same voter, so the repeat submit is
            // not counted and answers UNKOWN.
            Assert.Equal(GuestProtocol.FileResult.UNKOWN, Answer(handler, server, Guest("00000000000000000000000000000001"), submit, 2020, 1));
            Assert.Equal(GuestProtocol.FileResult.UNKOWN, Answer(handler, server, two, request, 2020, 1));
            Assert.Equal(GuestProtocol.FileResult.VOTED, Answer(handler, server, two, submit, 2020, 1));
            // Two distinct guests have now voted for 2020 revision 1, which meets the threshold of
            // two, so the request answers GOOD. A request for 2021 is newer than the clean version
            // and answers UNKOWN.
            Assert.Equal(GuestProtocol.FileResult.GOOD, Answer(handler, server, two, request, 2020, 1));
            Assert.Equal(GuestProtocol.FileResult.UNKOWN, Answer(handler, server, two, request, 2021, 1));
            // A request that is not a protocol message throws instead of returning a response.
            Assert.Throws<CacheServerException>(() => handler.ProcessRequest(one, server, null, "unknown"));
        }

        [Fact]
        public void OutOfRangeSettingsFallBackToTheirDefaults()
        {
            // All three values are out of range, so each reads back as its default: 1 vote, 50
            // percent and 10.
            var cache = new CacheConfigurationSection.CacheConfigurationElement { MinimumVotesNeeded = 16, PercentMemoryUsage = 95, CacheReductionAmount = 5 };
            Assert.Equal(1, cache.MinimumVotesNeeded);
            Assert.Equal(50UL, cache.PercentMemoryUsage);
            Assert.Equal(10U, cache.CacheReductionAmount);
            cache.PercentMemoryUsage = 70;
            // The memory cap is the share of total physical memory: total × 70 / 100.
            Assert.Equal(CacheServerShared.Utils.GetTotalPhysicalMemory() * 70 / 100, cache.MaximumMemoryUsage);

            // "1.5MB" and "0" are rejected and read back as "1MB", while "20kb" is kept exactly as
            // written. An interval of 0 turns statistics off.
            var stats = new CacheConfigurationSection.StatsConfigurationElement { MaxSize = "1.5MB" };
            Assert.Equal("1MB", stats.MaxSize);
            stats.MaxSize = "0";
            Assert.Equal("1MB", stats.MaxSize);
            stats.MaxSize = "20kb";
            Assert.Equal("20kb", stats.MaxSize);
            Assert.True(stats.Enabled);
            stats.Interval = 0;
            Assert.False(stats.Enabled);
        }

        [Fact]
        public void NDayCounterSumsTheLastDaysAndDropsTheOldest()
        {
            // A three-day window. Day 1 gets 1 and day 2 gets 2, which sums to 3. The first
            // rollover keeps both days for 3, and the next drops day 1, leaving 2.
            var counter = new NDayCounter(3, "test", "days");
            counter.Increment();
            counter.RolloverDay();
            counter.Increment();
            counter.Increment();
            Assert.Equal(3, counter.Value);
            counter.RolloverDay();
            Assert.Equal(3, counter.Value);
            counter.RolloverDay();
            Assert.Equal(2, counter.Value);
            // Setting Value does not store 42: the test expects 0 afterwards, so every day reads
            // as cleared.
            counter.Value = 42;
            Assert.Equal(0, counter.Value);
        }
    }
}
