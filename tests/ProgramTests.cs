using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace LocalWebLaunch.Tests
{
    /// <summary>
    /// Runs the built program as its users do, in a folder of each test's own, with the server and
    /// browser stand-ins of stubs/ first on PATH.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string site;

        public ProgramTests()
        {
            site = Path.Combine(folder, "site");
            Directory.CreateDirectory(Path.Combine(site, "sub"));
            File.WriteAllText(Path.Combine(site, "index.html"), "<p>index page</p>\n");
            File.WriteAllText(Path.Combine(site, "sub", "page.html"), "<p>sub page</p>\n");
        }

        /// <summary>
        /// Stops every server the test started, found by its command line holding the test's folder.
        /// </summary>
        public void Dispose()
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (File.ReadAllText(string.Format("/proc/{0}/cmdline", process.Id)).Contains(folder))
                    {
                        process.Kill();
                    }
                }
                catch (IOException)
                {
                }
            }
            Directory.Delete(folder, true);
        }

        private Process Start(string workingFolder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LocalWebLaunch.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // The tests run in tests/bin/CONFIGURATION/net10.0.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            info.Environment["PATH"] = string.Format("{0}:{1}", stubs, Environment.GetEnvironmentVariable("PATH"));
            info.WorkingDirectory = workingFolder;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the program where no stand-in is started, so its output ends when it exits.
        /// </summary>
        private string Run(out int exitCode, params string[] args)
        {
            Process process = Start(folder, args);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }

        /// <summary>
        /// Launches the program and reads its output line by line until the page's text arrives
        /// from the browser stand-in; the stand-ins hold the output open, so it never ends.
        /// </summary>
        private List<string> Launch(string workingFolder, string pageText, params string[] args)
        {
            Process process = Start(workingFolder, args);
            List<string> lines = new List<string>();
            while (!lines.Contains(pageText))
            {
                Task<string> line = process.StandardOutput.ReadLineAsync();
                Assert.True(line.Wait(TimeSpan.FromSeconds(30)), string.Join("\n", lines));
                Assert.NotNull(line.Result);
                lines.Add(line.Result);
            }
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return lines;
        }

        private static string Port(List<string> lines)
        {
            string server = lines.Find(line => line.StartsWith("Launching webserver: "));
            return server.Substring(server.LastIndexOf("/port:") + "/port:".Length);
        }

        [Fact]
        public void UsageWithoutPage()
        {
            int exitCode;
            string output = Run(out exitCode, "/q");
            Assert.Equal(1, exitCode);
            Assert.Equal(
                "Usage: LocalWebLaunch [file to launch] /root:[website root] /q\n" +
                "/root: the path to use for the website root\n" +
                "/q: quiet\n",
                output);
        }

        [Fact]
        public void NotFound()
        {
            int exitCode;
            Assert.Equal("Error: Couldn't find website root nowhere", Run(out exitCode, "index.html", "/root:nowhere"));
            Assert.Equal(2, exitCode);
            Assert.Equal("Error: Couldn't find file missing.html", Run(out exitCode, "missing.html", "/root:site"));
            Assert.Equal(2, exitCode);
        }

        [Fact]
        public void LaunchServesPage()
        {
            List<string> lines = Launch(folder, "<p>index page</p>", "index.html", "/root:" + site);
            string port = Port(lines);
            string serverPath = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "WebDev.WebServer.Exe");
            Assert.Equal(string.Format("Launching webserver: {0} /path:\"{1}\" /port:{2}", serverPath, site, port), lines[0]);
            Assert.InRange(int.Parse(port), 10000, 19999);
            Assert.Contains(string.Format("Launching browser: http://localhost:{0}/index.html", port), lines);
        }

        [Fact]
        public void QuietPrintsNoLaunchingLines()
        {
            List<string> lines = Launch(folder, "<p>index page</p>", "index.html", "/root:site", "/quiet");
            Assert.DoesNotContain(lines, line => line.StartsWith("Launching"));
        }

        [Fact]
        public void RootAndPageRules()
        {
            // No /root: serves the current folder.
            List<string> lines = Launch(site, "<p>index page</p>", "index.html");
            Assert.Contains(string.Format("/path:\"{0}\"", site), lines[0]);
            // A relative /root: is found under the current folder, and a page by its absolute path.
            lines = Launch(folder, "<p>sub page</p>", Path.Combine(site, "sub", "page.html"), "/root:site");
            Assert.Contains(string.Format("/path:\"{0}\"", site), lines[0]);
            // A page in a subfolder gives forward slashes and no doubled slash.
            lines = Launch(folder, "<p>sub page</p>", "sub/page.html", "/root:site");
            Assert.Contains(string.Format("Launching browser: http://localhost:{0}/sub/page.html", Port(lines)), lines);
            // A root ending with a backslash reaches the server whole, and its port with it.
            Directory.CreateDirectory(Path.Combine(folder, "back\\"));
            File.WriteAllText(Path.Combine(folder, "back\\", "index.html"), "<p>back page</p>\n");
            Launch(folder, "<p>back page</p>", "index.html", "/root:back\\");
        }
    }
}
