/*
 * Runs the built EPSecExample under mono with an event script named in EPSEC_EVENTS. It then
 * checks that the example exits with 0 and that its standard output contains each expected line.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSICTests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleRunsEPSecLibsOwnCallsOnTheStandIn()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(ProgramRun.BinDir, "EPSecExample.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The event script is found relative to the binary folder, in the examples source
            // tree.
            start.EnvironmentVariables["EPSEC_EVENTS"] = Path.Combine(ProgramRun.BinDir, "..", "examples", "EPSecExample", "events.txt");
            using (var example = Process.Start(start))
            {
                // Reading all output before waiting keeps the child from blocking on a full output
                // pipe.
                string output = example.StandardOutput.ReadToEnd();
                Assert.True(example.WaitForExit(30000));
                Assert.Equal(0, example.ExitCode);
                // Lines beginning with "epsec:" are not printed by the example's own code, so they
                // come from the library it calls, which writes to the same output.
                foreach (var line in new[]
                {
                    "File event EPSEC_FILE_EVENT_OPEN: C:\\Users\\alice\\report.docx (ODS: False)",
                    "Volume: EPSEC_SUCCESS C: FLT_FSTYPE_NTFS 1234abcd FILE_DEVICE_DISK",
                    "DOS device names: EPSEC_SUCCESS C: \\Device\\HarddiskVolume2",
                    "Owner: EPSEC_SUCCESS S-1-5-21-1001 group S-1-5-32-545",
                    "Writer: EPSEC_SUCCESS pid 4242 sid S-1-5-21-1001 image C:\\Windows\\notepad.exe",
                    "ACL hashes: EPSEC_SUCCESS flags 1 dacl 3735928559/28 sacl 305419896/12",
                    "ODS attribute: ODSTargetPaths=C:\\Users",
                    "ODS attribute: SVMContext=example-42",
                    "SetFilterRules: EPSEC_ERROR_INVALID_PATH",
                    "Paths applied: 1; C:\\Windows: EPSEC_SUCCESS; nowhere: EPSEC_ERROR_INVALID_PATH",
                    "epsec: filter rules subsystems=3 exclude .exe .dll C:\\Windows(recursive)=applied nowhere=invalid",
                    "SetFilterRulesEx: EPSEC_SUCCESS id 1; D:\\Data: EPSEC_SUCCESS",
                    "epsec: OA mode disabled",
                    "File event EPSEC_FILE_EVENT_OPEN: D:\\data\\scan.bin (ODS: True)",
                    "Writer: EPSEC_SUCCESS pid 7 sid S-1-5-18 image C:\\Windows\\System32\\svchost.exe",
                })
                {
                    // Appending "\n" makes each expected text match a whole line end. The lines
                    // may appear in any order and anywhere in the output.
                    Assert.Contains(line + "\n", output);
                }
            }
        }
    }
}
