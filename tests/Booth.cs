/*
 * Runs talnovia.exe under mono as a child process whose CAMERA_STANDIN variable points at a
 * private temp folder, where each plugged body is a file holding Picture; tests plug and unplug
 * bodies by writing and deleting those files while the process runs. Lines from stdout and stderr
 * both go into one blocking queue. Expect and During drain that queue in order, so a line one call
 * takes is gone for every later call, and the order of Expect calls in a test is the order the
 * lines must appear in. Dispose kills the process and removes the whole temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit.Sdk;

namespace Talnovia.Tests
{
    /// <summary>talnovia started as the booth starts it, over a stand-in folder holding the given bodies
    /// (paths relative to it, each written with Picture).</summary>
    sealed class Booth : IDisposable
    {
        /// <summary>
        /// Built once and shared, so every body file and every assertion compares against the same
        /// 3000 bytes.
        /// </summary>
        public static readonly byte[] Picture = MakePicture();
        public readonly string Folder, StandIn;
        /// <summary>
        /// A dash-free GUID per Booth keeps tests that run at the same time out of each other's
        /// folders; Folder, StandIn and any file a test writes under StandIn sit inside it, so
        /// Dispose removes them all.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "talnovia-" + Guid.NewGuid().ToString("N"));
        readonly Process process;
        /// <summary>
        /// Filled from the process's reader threads and drained on the test thread, which is why a
        /// thread-safe blocking queue is used.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Every line taken so far, kept only so a failed Expect can print what did arrive.
        /// </summary>
        readonly StringBuilder seen = new StringBuilder();

        Booth(string args, string[] bodies)
        {
            Folder = Path.Combine(dir, "booth");
            StandIn = Path.Combine(dir, "standin");
            // Creating the libusbK subfolder also creates StandIn itself, so Plug can write both
            // "Sony ILCE-7M3.jpg" and "libusbK/Sony ILCE-7M3.jpg" without checking folders.
            Directory.CreateDirectory(Path.Combine(StandIn, "libusbK"));
            // Bodies are written before the process starts, so they are already present when it
            // first looks.
            foreach (var b in bodies) Plug(b);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talnovia.exe");
            // The FOLDER token becomes the quoted booth path, e.g. "--folder FOLDER" turns into
            // --folder "<temp>/booth"; empty args pass no folder at all.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args.Replace("FOLDER", "\"" + Folder + "\""))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["CAMERA_STANDIN"] = StandIn;
            process = Process.Start(psi);
            // A null Data marks the end of a stream and is dropped; both streams share one
            // handler, so lines keep the order they arrive in.
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public Booth(params string[] bodies) : this("--folder FOLDER", bodies) { }

        public static Booth Started(string args, params string[] bodies) { return new Booth(args, bodies); }

        public void Plug(string body) { File.WriteAllBytes(Path.Combine(StandIn, body), Picture); }

        public void Unplug(string body) { File.Delete(Path.Combine(StandIn, body)); }

        public void Send(string command) { process.StandardInput.WriteLine(command); }

        /// <summary>The next line of event ev that contains text; the lines before it are passed over.</summary>
        public string Expect(string ev, string text = "", int seconds = 20)
        {
            string line;
            var until = DateTime.Now.AddSeconds(seconds);
            // The deadline is fixed once, and each wait is the time left, clamped at 0, so the
            // whole search never exceeds seconds; the default empty text matches any line of that
            // event.
            while (lines.TryTake(out line, (int)Math.Max(0, (until - DateTime.Now).TotalMilliseconds)))
            {
                seen.AppendLine(line);
                if (line.Contains("\"ev\":\"" + ev + "\"") && line.Contains(text)) return line;
            }
            throw new XunitException("no " + ev + " line with " + text + " in:\n" + seen);
        }

        /// <summary>Every line printed within the next seconds.</summary>
        public string During(double seconds)
        {
            var got = new StringBuilder();
            string line;
            var until = DateTime.Now.AddSeconds(seconds);
            while (lines.TryTake(out line, (int)Math.Max(0, (until - DateTime.Now).TotalMilliseconds))) got.AppendLine(line);
            seen.Append(got);
            return got.ToString();
        }

        public int Quit()
        {
            Send("quit");
            return Exit();
        }

        public int Exit()
        {
            // Fails the test if the process has not ended within 15 seconds.
            if (!process.WaitForExit(15000)) throw new XunitException("still running after quit");
            return process.ExitCode;
        }

        /// <summary>A string field of a JSON line, unescaped.</summary>
        public static string Field(string line, string key)
        {
            // The group takes characters up to the closing quote, letting a backslash escape any
            // character; e.g. "file":"C:\\x.jpg" gives C:\x.jpg, and a missing key gives "".
            return Regex.Unescape(Regex.Match(line, "\"" + key + "\":\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value);
        }

        /// <summary>The first JPEG part the live port serves.</summary>
        public static byte[] FirstFrame(string liveLine)
        {
            // The port number comes from the "port":N field of the live line.
            using (var c = new TcpClient("127.0.0.1", int.Parse(Regex.Match(liveLine, "\"port\":(\\d+)").Groups[1].Value)))
            {
                var s = c.GetStream();
                s.ReadTimeout = 10000;
                var get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n");
                s.Write(get, 0, get.Length);
                var got = new MemoryStream();
                var buf = new byte[65536];
                while (true)
                {
                    int n = s.Read(buf, 0, buf.Length);
                    if (n <= 0) throw new XunitException("stream ended");
                    got.Write(buf, 0, n);
                    // ASCII decoding turns each byte into exactly one character, so the match's
                    // index and length are byte offsets into the buffer.
                    string text = Encoding.ASCII.GetString(got.ToArray());
                    var m = Regex.Match(text, "--sbframe\r\nContent-Type: image/jpeg\r\nContent-Length: (\\d+)\r\n\r\n");
                    int len = m.Success ? int.Parse(m.Groups[1].Value) : -1;
                    // Returns only once all Content-Length bytes after the first part's headers
                    // have arrived; until then it reads more.
                    if (m.Success && got.Length >= m.Index + m.Length + len)
                    {
                        var jpg = new byte[len];
                        Array.Copy(got.ToArray(), m.Index + m.Length, jpg, 0, len);
                        return jpg;
                    }
                }
            }
        }

        static byte[] MakePicture()
        {
            var b = new byte[3000];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(i * 7 % 251);
            // Overwrites the start with the JPEG SOI and APP0 markers and the end with the EOI
            // marker, so the bytes begin and end like a JPEG.
            b[0] = 0xFF; b[1] = 0xD8; b[2] = 0xFF; b[3] = 0xE0; b[2998] = 0xFF; b[2999] = 0xD9;
            return b;
        }

        public void Dispose()
        {
            // Each step swallows its own failure, so a process that exits on its own or a file
            // still held open does not fail the test.
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
