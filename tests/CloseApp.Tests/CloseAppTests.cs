/*
 * These tests run the built CloseApp executable from the test output folder as a child process and
 * check only what it writes to standard output. Each test first copies a real program (sleep or
 * xterm) into a fresh temporary folder. The path given to CloseApp then matches just the process
 * the test started. Window tests start an xterm and wait until its child runs sleep before calling
 * CloseApp. Each test that starts a process kills it in a finally block if it is still running.
 * The use of /proc and /usr/bin ties the tests to Linux with those programs installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CloseApp.Tests
{
    // Runs the built CloseApp as a user does, each time against a copy of a program in a fresh
    // temporary folder, so that no other process matches its path.
    public class CloseAppTests
    {
        private static string Run(params string[] args)
        {
            // Each array element becomes one argument, so the quote marks the tests put around
            // paths are part of the text CloseApp receives.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CloseApp"), args);
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Reading all output before WaitForExit avoids a deadlock when the child fills the
                // redirected pipe and blocks.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static string CopyProgram(string program)
        {
            // Each call returns a new, uniquely named folder, so the copy's full path belongs to
            // this test alone.
            string folder = Directory.CreateTempSubdirectory("closeapp").FullName;
            string copy = Path.Combine(folder, Path.GetFileName(program));
            File.Copy(program, copy);
            return copy;
        }

        // The xterm's window is up once its child runs sleep; Kill(true) ends that child too.
        private static Process StartXterm(string xterm, string title, params string[] command)
        {
            // The -T option sets the window title, and -e runs the remaining arguments as the
            // terminal's command.
            Process p = Process.Start(xterm, new[] { "-T", title, "-e" }.Concat(command));
            // The file holds the space-separated PIDs of the child processes of xterm's main
            // thread; the loop polls it every 50 ms and fails the test after 10 seconds.
            string children = "/proc/" + p.Id + "/task/" + p.Id + "/children";
            Stopwatch watch = Stopwatch.StartNew();
            while (!File.ReadAllText(children).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(c => File.ReadAllText("/proc/" + c + "/comm").Trim() == "sleep"))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "xterm did not start");
                Thread.Sleep(50);
            }
            return p;
        }

        private static void AssertUsage(string output)
        {
            Assert.StartsWith("CloseApp", output);
            Assert.Contains(" version ", output);
            Assert.Contains("Error: Invalid or no parameters encountered.", output);
            Assert.Contains("Usage: ", output);
            Assert.Contains("/F    : Force kill application", output);
        }

        [Fact]
        public void NoApplicationOrTwoPrintUsage()
        {
            AssertUsage(Run());
            // Two application paths are rejected just like none.
            AssertUsage(Run("\"/tmp/a\"", "\"/tmp/b\""));
        }

        [Fact]
        public void ApplicationNotRunning()
        {
            string copy = CopyProgram("/usr/bin/sleep");
            string output = Run("\"" + copy + "\"");
            // The two messages must be on consecutive lines.
            Assert.Contains("Application not running or no rights to close application..." + Environment.NewLine + "Done...", output);
        }

        [Fact]
        public void ClosesWindow()
        {
            string xterm = CopyProgram("/usr/bin/xterm");
            // A title longer than the 250-character buffer is cut to 249 characters and a 0.
            string title = "closeapp-window" + new string('-', 5000);
            using (Process p = StartXterm(xterm, title, "sleep", "60"))
            {
                try
                {
                    string output = Run("/T=10", "\"" + xterm + "\"");
                    // The newline right after the 249 characters shows that nothing beyond the cut
                    // was printed.
                    Assert.Contains("Closing window: " + title.Substring(0, 249) + Environment.NewLine, output);
                    Assert.Contains("Application is closed.", output);
                    // WaitForExit(5000) returns false if xterm is still running after 5 seconds.
                    Assert.True(p.WaitForExit(5000));
                }
                finally
                {
                    if (!p.HasExited) p.Kill(true);
                }
            }
        }

        [Fact]
        public void WindowNotClosedWithinTimeout()
        {
            string xterm = CopyProgram("/usr/bin/xterm");
            // An ignored signal stays ignored across exec, so sleep, which now carries the child's
            // name, keeps ignoring SIGHUP, and xterm is expected to outlast the timeout.
            using (Process p = StartXterm(xterm, "closeapp-stubborn", "sh", "-c", "trap \"\" HUP; exec sleep 30"))
            {
                try
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    // Lowercase /t checks that the option is accepted in either case; at least 2
                    // seconds elapsed shows CloseApp waited the full timeout.
                    string output = Run("/t=2", "\"" + xterm + "\"");
                    Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2), "returned after " + watch.Elapsed);
                    Assert.Contains("Closing window: closeapp-stubborn", output);
                    Assert.Contains("Process NOT closed, use force option to close.", output);
                    Assert.False(p.HasExited);
                }
                finally
                {
                    if (!p.HasExited) p.Kill(true);
                }
            }
        }

        [Fact]
        public void ForceKills()
        {
            string sleep = CopyProgram("/usr/bin/sleep");
            using (Process p = Process.Start(sleep, "60"))
            {
                try
                {
                    string output = Run("/f", "/T=5", "\"" + sleep + "\"");
                    Assert.Contains("Process NOT closed, closing application by force (kill)", output);
                    Assert.DoesNotContain("Closing FAILED!", output);
                    Assert.True(p.WaitForExit(5000));
                }
                finally
                {
                    // Plain Kill is enough here, since sleep starts no children.
                    if (!p.HasExited) p.Kill();
                }
            }
        }
    }
}
