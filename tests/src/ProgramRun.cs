/*
 * Starts the built service under mono from a private copy of its folder and lets tests read its
 * output and query its web address. The constructor copies the binaries, rewrites the config, sets
 * the environment, starts the process and blocks until the CacheStats page answers. Standard
 * output and standard error lines are collected into one shared list, which WaitFor, Count and
 * Output read under a lock. Get, Post and Value are static and use the one fixed address, so they
 * reach whichever program is listening there. Dispose kills the process if it is still running and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VSICTests
{
    /// <summary>
    /// The built program, run from a copy of its folder with the given config changes and
    /// arguments, inside the network namespace the test run is in.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// This is two directories above the test assembly's folder, then bin; only the files
        /// directly inside it are copied, not subfolders.
        /// </summary>
        public static readonly string BinDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        readonly Process process;
        readonly List<string> lines = new List<string>();
        public readonly string Dir;

        public ProgramRun(string args = "", string events = null, params (string from, string to)[] config)
        {
            Dir = Path.Combine(Path.GetTempPath(), "vsic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (var file in Directory.GetFiles(BinDir))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            string configFile = Path.Combine(Dir, "VSICWebService.exe.config");
            // Each (from, to) pair replaces every occurrence of its text, in the given order, so
            // later pairs see the earlier changes; text that is not found leaves the config
            // unchanged.
            File.WriteAllText(configFile, config.Aggregate(File.ReadAllText(configFile), (text, c) => text.Replace(c.from, c.to)));
            var start = new ProcessStartInfo("mono", "VSICWebService.exe " + args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["CVE_OPSTATE_SECONDS"] = "1";
            if (events != null)
            {
                File.WriteAllText(Path.Combine(Dir, "events.txt"), events);
                start.EnvironmentVariables["EPSEC_EVENTS"] = Path.Combine(Dir, "events.txt");
            }
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 200 ms for up to 20 seconds; if the process exits early or the deadline
            // passes, the run is disposed and the test fails with the captured output.
            for (var until = DateTime.Now.AddSeconds(20); !Listening(); Thread.Sleep(200))
            {
                if (process.HasExited || DateTime.Now > until)
                {
                    Dispose();
                    throw new Xunit.Sdk.XunitException("The program did not start listening:\n" + Output);
                }
            }
        }

        static bool Listening()
        {
            try
            {
                // The .Result calls wrap connection failures and timeouts in AggregateException,
                // which here just means the program is not listening yet.
                return Get("CacheStats").status == 200;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        /// <summary>
        /// Waits for an output line matching the pattern, and returns it.
        /// </summary>
        public string WaitFor(string pattern, int seconds = 20)
        {
            // Scans every captured line from the start, so a line printed before the call also
            // matches.
            var regex = new Regex(pattern);
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
            {
                lock (lines)
                {
                    var line = lines.FirstOrDefault(l => regex.IsMatch(l));
                    if (line != null) return line;
                }
            }
            throw new Xunit.Sdk.XunitException("No line matched " + pattern + " in:\n" + Output);
        }

        public int Count(string pattern)
        {
            lock (lines) return lines.Count(l => Regex.IsMatch(l, pattern));
        }

        static string Url(string path) { return global::VSICWebService.UriConstants.ListeningOn + "/vSICWebService/" + path; }

        public static (int status, string body) Get(string path)
        {
            var response = Http.GetAsync(Url(path)).Result;
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public static (int status, string body) Post(string path, string xml)
        {
            var response = Http.PostAsync(Url(path), new StringContent(xml, Encoding.UTF8, "application/xml")).Result;
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The XML text of the first element with the name, from a 200 answer.
        /// </summary>
        public static string Value(string path, string element = "Result")
        {
            var (status, body) = Get(path);
            Assert.Equal(200, status);
            // The optional prefix lets a namespaced element match; when nothing matches, the group
            // is empty and an empty string is returned.
            return Regex.Match(body, "<(?:\\w+:)?" + element + ">([^<]*)<").Groups[1].Value;
        }

        public int Signal(Mono.Unix.Native.Signum signal)
        {
            Mono.Unix.Native.Syscall.kill(process.Id, signal);
            return WaitForExit();
        }

        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(20000), "The program did not stop:\n" + Output);
            // After the bounded wait, the parameterless overload also waits until the redirected
            // output has been read, so later WaitFor calls see the final lines.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
