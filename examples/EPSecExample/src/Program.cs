/*
 * Main runs on its own thread and blocks on two wait handles that the library's callbacks set. The
 * file event handler sets fileEvent after printing its queries, which lets Main go on to the ODS,
 * filter and OA calls. The panic handler sets panic, which decides the exit code. Each wait gives
 * up after 20000 ms, and a missed wait returns 1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EPSecLib;

namespace EPSecExample
{
    /// <summary>
    /// Calls EPSecLib's own calls on the EPSec library and prints what comes back: after the first
    /// file event it starts an ODS with attributes, sets filter rules and the OA mode; every file
    /// event is queried for its name, volume, DOS device names, owner, writer and ACL hashes. A
    /// panic event ends it. Run it with EPSEC_EVENTS naming the event script.
    /// </summary>
    public class Program : IEPSecHandler
    {
        /// <summary>
        /// Auto-reset, so one Set releases one WaitOne. Main waits only once, so later file events
        /// set it with no one waiting.
        /// </summary>
        readonly AutoResetEvent fileEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so it stays set: Main still sees a panic that arrived before it began
        /// waiting.
        /// </summary>
        readonly ManualResetEvent panic = new ManualResetEvent(false);

        public bool Processing { get; set; } = true;

        public static int Main(string[] args)
        {
            var program = new Program();
            EPSecApi epsec = EPSecApi.Instance;
            uint high = 0;
            // One name/value pair, both null, is passed. high goes by ref so the library can fill
            // it, but it is not printed.
            Console.WriteLine("Init: {0}", epsec.Init(1, new string[] { null }, new string[] { null }, ref high));
            Console.WriteLine("RegisterHandlers: {0}", epsec.RegisterHandlers(program));
            // If no file event arrives within 20 s, Main exits with 1 before any ODS or filter
            // call is made.
            if (!program.fileEvent.WaitOne(20000))
            {
                return 1;
            }

            var attrs = new[] { new KeyValuePair<string, string>("ODSTargetPaths", "C:\\Users"), new KeyValuePair<string, string>("SVMContext", "example-42") };
            Console.WriteLine("ODSStartWithAttrs: {0}", epsec.ODSStartWithAttrs(0, 10, attrs));
            // Reads the attributes back from the library, so the output shows what it holds and
            // not what was passed in.
            foreach (var attr in epsec.ODSQueryAttrs())
            {
                Console.WriteLine("ODS attribute: {0}={1}", attr.Key, attr.Value);
            }

            // The call writes each rule's outcome into that rule's status field, which is read
            // back below. The expected output shows "nowhere" as an invalid path while C:\Windows
            // applies.
            var rules = new[] { new EPSecFilterPathRule { path = "C:\\Windows", recursive = true }, new EPSecFilterPathRule { path = "nowhere" } };
            ushort applied = 0;
            // The two counts equal the lengths of the extension array and the rule array.
            Console.WriteLine("SetFilterRules: {0}", epsec.SetFilterRules(true, 2, new[] { "exe", "dll" }, 2, rules, ref applied, 1000));
            Console.WriteLine("Paths applied: {0}; {1}: {2}; {3}: {4}", applied, rules[0].path, rules[0].status, rules[1].path, rules[1].status);
            uint id = 0;
            // A fresh array, so statuses left by the previous call do not carry over. applied is
            // reused and overwritten.
            rules = new[] { new EPSecFilterPathRule { path = "D:\\Data", recursive = false } };
            Console.WriteLine("SetFilterRulesEx: {0} id {1}; {2}: {3}", epsec.SetFilterRulesEx(2, false, 1, new[] { "doc" }, 1, rules, ref applied, ref id, 1000), id, rules[0].path, rules[0].status);
            Console.WriteLine("SetOAMode: {0}", epsec.SetOAMode(EPSecOAMode.EPSEC_OA_DISABLED));

            // Exits with 0 only if a panic event arrives within 20 s of setting the OA mode.
            return program.panic.WaitOne(20000) ? 0 : 1;
        }

        /// <summary>
        /// Each query prints its status before its out values, so a failed query shows up next to
        /// default field values.
        /// </summary>
        public EPSecFileAction EPSecFileEventHandler(EPSecFileEventType eventType, IEPSecFileHandle fileHandle, IntPtr data)
        {
            var file = (EPSecFileHandle)fileHandle;
            var epsec = EPSecApi.Instance;
            Console.WriteLine("File event {0}: {1} (ODS: {2})", eventType, file.Name, file.IsODSEvent);
            var volume = new EPSecVolumeProperties();
            // {3:x} prints the volume serial number in hexadecimal.
            Console.WriteLine("Volume: {0} {1} {2} {3:x} {4}", file.GetVolumeProperties(ref volume), volume.osProp.win.name,
                volume.osProp.win.fsType, volume.osProp.win.volumeSerialNumber, volume.osProp.win.devType);
            string[] names = null;
            // names can stay null if the query fills nothing, and string.Join throws on a null
            // array, hence the empty fallback.
            Console.WriteLine("DOS device names: {0} {1}", file.GetDOSDeviceNames(ref names), string.Join(" ", names ?? new string[0]));
            var owner = new EPSecFileOwnerInfo();
            Console.WriteLine("Owner: {0} {1} group {2}", epsec.FileQueryOwnerInformation(file, ref owner), owner.ownerSid, owner.groupSid);
            var writer = new EPSecFileWriterInfo();
            Console.WriteLine("Writer: {0} pid {1} sid {2} image {3}", epsec.FileQueryWriterInformation(file, ref writer), writer.pid, writer.sid, writer.imageName);
            var acl = new EPSecFileAclHashInfo();
            Console.WriteLine("ACL hashes: {0} flags {1} dacl {2}/{3} sacl {4}/{5}", epsec.FileQueryAclHashInformation(file, ref acl), acl.flags,
                acl.daclHash.crc, acl.daclHash.length, acl.saclHash.crc, acl.saclHash.length);
            // Set only after every query has printed, so Main's later output follows the first
            // event's lines.
            fileEvent.Set();
            // Every file event is allowed.
            return EPSecFileAction.EPSEC_ALLOW;
        }

        public void EPSecTimerEventHandler(IntPtr data)
        {
        }

        public void EPSecVMEventHandler(EPSecVMEventType eventType, IEPSecVmHandle vmHandle, IntPtr data)
        {
        }

        public void EPSecErrorHandler(EPSecStatus error)
        {
            Console.WriteLine("Error: {0}", error);
        }

        public void EPSecPanicHandler()
        {
            Console.WriteLine("Panic");
            panic.Set();
        }
    }
}
