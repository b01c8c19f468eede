/*
 * Runs the built service end to end and checks its log lines, web answers and files. Most tests
 * pass ProgramRun an event script built here as text, with lines such as on, off, wait, request,
 * submit, heartbeat, plain, timer and panic. They then wait for the matching epsec or cve log
 * lines before querying the web pages. Config changes are plain text replacements of empty
 * elements in the copied config file. The --emulate argument enables the web endpoints that power
 * guests on and off and drive the pruning test.
 */
using System.IO;
using System.Linq;
using Mono.Unix.Native;
using Xunit;

namespace VSICTests
{
    /// <summary>
    /// The jobs, through the built program with the EPSec and CVE stand-ins.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartsInitialisesEPSecAndStopsCleanlyOnSigterm()
        {
            using (var run = new ProgramRun())
            {
                // Each WaitFor only checks that its line appeared at some point, not the order of
                // these lines.
                run.WaitFor("epsec: init version 1 .*EPSecPort=48651");
                run.WaitFor("epsec: handlers registered");
                run.WaitFor("Started service");
                Assert.Equal(0, run.Signal(Signum.SIGTERM));
                // These lines can still be awaited after the exit, because the exit wait inside
                // Signal drained the output first.
                run.WaitFor("cve: destroyed");
                run.WaitFor("Stopping EPSec API");
                run.WaitFor("Stopped service");
            }
        }

        [Fact]
        public void ReportsCacheStatistics()
        {
            using (var run = new ProgramRun())
            {
                // CacheStats wraps its figures in a prefixed element, which is why the a: name is
                // used here.
                Assert.Equal("0", ProgramRun.Value("CacheStats", "a:CacheSize"));
                Assert.True(double.Parse(ProgramRun.Value("CacheStatistics/PercentMemoryUsage")) > 0);
                foreach (var stat in new[] { "CacheSize", "Submits", "Requests" })
                {
                    Assert.Equal("0", ProgramRun.Value("CacheStatistics/" + stat));
                }
                Assert.Equal(404, ProgramRun.Get("CacheStatistics/Unknown").status);
                Assert.Equal(404, ProgramRun.Get("Nothing/Here").status);
            }
        }

        [Fact]
        public void ReportsTheConfiguredSettings()
        {
            using (var run = new ProgramRun("", null, ("<cache />", "<cache mem.usage=\"70\" prune.size=\"25\" clean.interval=\"3\" />"),
                                                    ("<stats />", "<stats interval=\"7\" file=\"perf.csv\" maxSize=\"2MB\" />"),
                                                    ("\"DEBUG\"", "\"INFO\"")))
            {
                Assert.Equal("70", ProgramRun.Value("CacheServer/Configuration", "MaximumMemoryUsagePercent"));
                Assert.Equal("25", ProgramRun.Value("CacheServer/Configuration", "CacheReductionAmount"));
                // The checked mapping is mem.usage to MaximumMemoryUsagePercent, prune.size to
                // CacheReductionAmount and clean.interval to CleanupTimerInterval, with the stats
                // interval, file and maxSize going to the three PerfFile settings.
                var expected = new[] { ("PerfFileUpdateInterval", "7"), ("PerfFilePath", "perf.csv"), ("PerfFileSize", "2MB"), ("LoggingLevel", "INFO"),
                                       ("CacheReductionAmount", "25"), ("CleanupTimerInterval", "3"), ("MaximumMemoryUsagePercent", "70") };
                foreach (var (setting, value) in expected)
                {
                    Assert.Equal(value, ProgramRun.Value("CacheServer/Configuration/" + setting));
                }
            }
        }

        [Fact]
        public void WritesThePerformanceCsvAndReportsTheOpstate()
        {
            using (var run = new ProgramRun("", null, ("<stats />", "<stats interval=\"1\" file=\"perf.csv\" />")))
            {
                // Both opstate lines are awaited before stopping, so the report has run at least
                // once with an empty cache.
                run.WaitFor("cve: opstate cache=0 requests=0 submits=0 gvms=0");
                run.WaitFor("cve: opstate request answered true");
                Assert.Equal(0, run.Signal(Signum.SIGINT));
                // The file is read only after SIGINT has returned exit code 0, so the program has
                // stopped writing it; the second line is a quoted timestamp followed by five zero
                // counters.
                var csv = File.ReadAllLines(Path.Combine(run.Dir, "perf.csv"));
                Assert.StartsWith("\"(PDH-CSV 4.0)", csv[0]);
                Assert.Contains("# of guests\"", csv[0]);
                Assert.Matches("^\"[0-9/]+ [0-9:.]+\",\"0\",\"0\",\"0\",\"0\",\"0\"$", csv[1]);
            }
        }
    
        const string Guest1 = "00112233445566778899aabbccddeeff";
        const string Guest2 = "ffeeddccbbaa99887766554433221100";
        const string ClientId = "0123456789abcdef0123456789abcdef";
        static readonly string HashA = new string('a', 64);

        /// <summary>
        /// Builds a power-on event line from the guest number, a UUID of 32 hex digits and a vmx
        /// path under /vmfs/vm followed by that number.
        /// </summary>
        static string On(int vm, string uuid) { return "on " + vm + " " + uuid + " /vmfs/vm" + vm + "/vm.vmx\n"; }

        [Fact]
        public void GuestsPowerOnAndOffAndAreListed()
        {
            // The wait 3 line holds back the power-off long enough for the count of 2 to be read.
            using (var run = new ProgramRun("", On(1, Guest1) + On(2, Guest2) + "wait 3\noff 2\n"))
            {
                run.WaitFor("epsec: on 2 " + Guest2);
                Assert.Equal("2", ProgramRun.Value("Guests/Count"));
                var guests = ProgramRun.Get("Guests").body;
                Assert.Contains("<Count>2</Count>", guests);
                // The 32 hex digits come back in the dashed 8-4-4-4-12 form.
                Assert.Contains("<Guid>00112233-4455-6677-8899-aabbccddeeff</Guid>", guests);
                Assert.Contains("<Guid>ffeeddcc-bbaa-9988-7766-554433221100</Guid>", guests);
                run.WaitFor("epsec: off 2");
                Assert.Equal("1", ProgramRun.Value("Guests/Count"));
                run.WaitFor("VM \\(power-off\\): \\{ffeeddcc-bbaa-9988-7766-554433221100\\}/vmfs/vm2/vm.vmx");
            }
        }

        [Fact]
        public void RequestsAndSubmitsAreAnsweredFromTheCache()
        {
            // Two guests take turns requesting and submitting the same hash and version; the last
            // two requests change either only the version or the file and hash.
            string events = On(1, Guest1) + On(2, Guest2)
                + "request 2 C:\\dir\\a.exe " + HashA + " 2026 12 01 5\n"
                + "submit 1 C:\\dir\\a.exe " + HashA + " 2026 12 01 5\n"
                + "request 2 C:\\dir\\a.exe " + HashA + " 2026 12 01 5\n"
                + "submit 2 C:\\dir\\a.exe " + HashA + " 2026 12 01 5\n"
                + "request 1 C:\\dir\\a.exe " + HashA + " 2026 12 01 5\n"
                + "request 1 C:\\dir\\a.exe " + HashA + " 2026 12 02 1\n"
                + "request 1 C:\\dir\\b.exe " + new string('b', 64) + " 2026 12 01 5\n";
            // With vote.count set to 2, GOOD appears only after the second guest's submit: one
            // vote still leaves the third answer UNKOWN, and a different version does not match
            // the voted entry.
            using (var run = new ProgramRun("", events, ("<cache />", "<cache vote.count=\"2\" />")))
            {
                // Waiting for the last event's line means all seven answers are in; the dots match
                // the backslashes without needing escapes.
                run.WaitFor("epsec: request 1 C:.dir.b.exe");
                var answers = run.Output.Split('\n').Where(l => l.StartsWith("epsec: request") || l.StartsWith("epsec: submit")).ToArray();
                Assert.Equal(new[]
                {
                    "epsec: request 2 C:\\dir\\a.exe -> ALLOW REQUEST_RESPONSE UNKOWN",
                    "epsec: submit 1 C:\\dir\\a.exe -> ALLOW SUBMIT_RESPONSE VOTED",
                    "epsec: request 2 C:\\dir\\a.exe -> ALLOW REQUEST_RESPONSE UNKOWN",
                    "epsec: submit 2 C:\\dir\\a.exe -> ALLOW SUBMIT_RESPONSE VOTED",
                    "epsec: request 1 C:\\dir\\a.exe -> ALLOW REQUEST_RESPONSE GOOD",
                    "epsec: request 1 C:\\dir\\a.exe -> ALLOW REQUEST_RESPONSE UNKOWN",
                    "epsec: request 1 C:\\dir\\b.exe -> ALLOW REQUEST_RESPONSE UNKOWN",
                }, answers);
                // The doubled escapes give the regex a literal backslash, unlike the dots used
                // above.
                run.WaitFor("File: C:\\\\dir\\\\a.exe");
                Assert.Equal("2", ProgramRun.Value("CacheStatistics/Submits"));
                Assert.Equal("5", ProgramRun.Value("CacheStatistics/Requests"));
                // Five requests and two submits are counted, but only one hash and version pair
                // ends up in the cache.
                Assert.Equal("1", ProgramRun.Value("CacheStatistics/CacheSize"));
            }
        }

        [Fact]
        public void HeartbeatStoresTheClientIdAndIsAnsweredWithTheAddress()
        {
            using (var run = new ProgramRun("", On(1, Guest1) + On(2, Guest2) + "heartbeat 1 C:\\x\\y.txt " + ClientId + "\n"))
            {
                var address = global::VSICWebService.UriConstants.MachineIPAddress;
                // The dots in the address are escaped and the pattern is anchored, so the whole
                // address must end the line.
                run.WaitFor("epsec: heartbeat 1 C:.x.y.txt -> ALLOW HEARTBEAT_RESPONSE IPv4 " + address.Replace(".", "\\.") + "$");
                var listed = ProgramRun.Get("GuestsWithoutNullClientIds").body;
                Assert.Contains("<Count>1</Count>", listed);
                Assert.Contains("<Guid>" + ClientId + "</Guid>", listed);
                // Only the guest that sent the heartbeat has a client id, and the next opstate
                // report carries it.
                run.WaitFor("cve: opstate cache=0 requests=0 submits=0 gvms=1 " + ClientId);
            }
        }

        [Fact]
        public void TimerEventsPurgeOnceAndWarnOnceWhenTheExtensionIsMissing()
        {
            string timers = string.Concat(Enumerable.Repeat("timer 1\n", 7));
            using (var run = new ProgramRun("", On(1, Guest1) + "plain 1 C:\\p.txt\nplain 1 C:\\q.txt\n" + timers + "wait 1\noff 1\n"))
            {
                run.WaitFor("epsec: off 1");
                // Only one timer event clears the guest cache; the other six make no cache call.
                Assert.Equal(1, run.Count("^epsec: timer 1 -> GuestCacheSetMaxSize\\(0\\) GuestCachePurge$"));
                Assert.Equal(6, run.Count("^epsec: timer 1 -> \\(no guest cache call\\)$"));
                Assert.Equal(2, run.Count("^epsec: plain 1 .* -> ALLOW \\(no context set\\)$"));
                Assert.Equal(1, run.Count("WARN .*extension for guest \\{00112233-4455-6677-8899-aabbccddeeff\\}/vmfs/vm1/vm.vmx is not installed"));
                var output = run.Output;
                // Counting the timer lines that come before the warning pins down which event
                // raised it.
                int warning = output.IndexOf("is not installed");
                // The sixth timer event warns; the stand-in prints its line once the handler returns.
                Assert.Equal(5, output.Substring(0, warning).Split('\n').Count(l => l.StartsWith("epsec: timer")));
            }
        }

        [Fact]
        public void PanicStopsTheProcess()
        {
            using (var run = new ProgramRun("", "wait 1\npanic\n"))
            {
                // A panic event on its own, with no guests, ends the program with exit code 0 and
                // a normal shutdown log.
                Assert.Equal(0, run.WaitForExit());
                run.WaitFor("FATAL .*PanicHandler called");
                run.WaitFor("Stopped service");
            }
        }

        static string Xml(string type, string clientId)
        {
            return "<" + type + "><ClientId>" + clientId + "</ClientId></" + type + ">";
        }

        [Fact]
        public void EmulatedGuestsPowerOnAndOffOverTheWeb()
        {
            using (var run = new ProgramRun("--emulate"))
            {
                Assert.Contains("<Result>true</Result>", ProgramRun.Post("EPSecEvent/On", Xml("PowerOnRequest", Guest1)).body);
                Assert.Contains("<Result>true</Result>", ProgramRun.Post("EPSecEvent/On", Xml("PowerOnRequest", Guest2)).body);
                Assert.Equal("2", ProgramRun.Value("Guests/Count"));
                // Powering on a guest that is already on, or off one that is already off, answers
                // false.
                Assert.Contains("<Result>false</Result>", ProgramRun.Post("EPSecEvent/On", Xml("PowerOnRequest", Guest2)).body);
                Assert.Contains("<Result>true</Result>", ProgramRun.Post("EPSecEvent/Off", Xml("PowerOffRequest", Guest2)).body);
                Assert.Equal("1", ProgramRun.Value("Guests/Count"));
                Assert.Contains("<Result>false</Result>", ProgramRun.Post("EPSecEvent/Off", Xml("PowerOffRequest", Guest2)).body);
                Assert.Equal(0, run.Signal(Signum.SIGTERM));
            }
            // Without --emulate the same endpoints are not found.
            using (var run = new ProgramRun())
            {
                Assert.Equal(404, ProgramRun.Post("EPSecEvent/On", Xml("PowerOnRequest", Guest1)).status);
                Assert.Equal(404, ProgramRun.Get("StopPruningTest").status);
            }
        }

        [Fact]
        public void PruningTestFillsTheCacheWithinItsBound()
        {
            // These settings give the cache a 2000-entry bound and a one-second clean interval.
            using (var run = new ProgramRun("--emulate", null, ("<cache />", "<cache entries.max=\"2000\" clean.interval=\"1\" prune.size=\"50\" />"), ("\"DEBUG\"", "\"INFO\"")))
            {
                ProgramRun.Post("EPSecEvent/On", Xml("PowerOnRequest", Guest1));
                Assert.Contains("true", ProgramRun.Post("StartPruningTest", Xml("PopulateCacheRequest", Guest1)).body);
                // Three seconds of filling must submit more entries than the 2000 bound.
                System.Threading.Thread.Sleep(3000);
                Assert.True(long.Parse(ProgramRun.Value("CacheStatistics/Submits")) > 2000);
                Assert.Contains("true", ProgramRun.Get("StopPruningTest").body);
                long size = long.Parse(ProgramRun.Value("CacheStatistics/CacheSize"));
                // Right after the stop, the size may still be over the bound until the next clean,
                // so up to twice the bound is accepted.
                Assert.InRange(size, 1, 2000 + 2000);
                System.Threading.Thread.Sleep(1500);
                // After another clean interval and a half, the size must be back within 2000.
                Assert.InRange(long.Parse(ProgramRun.Value("CacheStatistics/CacheSize")), 1, 2000);
                run.WaitFor("Completed cache clean");
                Assert.Equal(0, run.Signal(Signum.SIGTERM));
            }
        }
    }
}
