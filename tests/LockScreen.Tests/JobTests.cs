/*
 * Runs the built LockScreen.exe under mono as a child process and checks it line by line. The
 * nested App class queues each standard-output line as it arrives, and the tests take those lines
 * in order, with a timeout, while writing commands to standard input. Every run first prints a
 * page line and then a script line. The tests that depend on the license file delete or write it
 * in the shared output directory before starting the app.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LockScreen.Tests
{
    // Starts the built LockScreen.exe with mono, as the README does, and acts as its page through
    // the WebView2 stand-in: messages in on standard input, what it shows out on standard output.
    public class JobTests
    {
        private static readonly string Dir = AppContext.BaseDirectory;
        private static readonly string License = Path.Combine(Dir, "license.dat");
        /// <summary>
        /// Anchored at both ends, so the whole script line must match: three groups of four
        /// characters drawn from A–Z and 2–9, such as ABCD-EFGH-JKLM, followed by the activated
        /// flag set to false.
        /// </summary>
        private const string PageScript = @"^script: window.__pcCode = '[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}'; window.__activated = false;$";

        private sealed class App : IDisposable
        {
            private readonly Process _process;
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public App(string args = "")
            {
                _process = Process.Start(new ProcessStartInfo("mono", "LockScreen.exe " + args)
                {
                    WorkingDirectory = Dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                // A null Data marks the end of the stream and is skipped. BlockingCollection lets
                // the test thread wait on lines that are added from the reader's thread.
                _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
            }

            /// <summary>
            /// Returns null after the timeout instead of throwing, so the following assert fails on
            /// a null value. With the default, the wait is 30 × 1000 = 30000 ms.
            /// </summary>
            public string Next(int seconds = 30) => _lines.TryTake(out var line, seconds * 1000) ? line : null;

            public void Post(string message) => _process.StandardInput.WriteLine(message);

            public bool EndsWithin(int seconds) => _process.WaitForExit(seconds * 1000);

            public void Dispose()
            {
                // Kills a process that is still running, so a failed assert does not leave it
                // open.
                if (!_process.HasExited) _process.Kill();
            }
        }

        [Fact]
        public void StartShowsStartPageWithMachineCodeAndExitEnds()
        {
            File.Delete(License);
            using var app = new App();
            Assert.Equal("page: " + Path.Combine(Dir, "www", "start.html"), app.Next());
            Assert.Matches(PageScript, app.Next());
            app.Post("exit");
            Assert.True(app.EndsWithin(10));
        }

        [Theory]
        [InlineData("other.html", "other.html (missing)")]
        [InlineData("--other.html", "other.html (missing)")]
        [InlineData("notes.txt", "start.html")]
        public void PageArgumentChoosesPage(string args, string page)
        {
            using var app = new App(args);
            Assert.Equal("page: " + Path.Combine(Dir, "www", page), app.Next());
        }

        [Fact]
        public void DelayWaitsTenSecondsBeforeTheWindow()
        {
            var watch = Stopwatch.StartNew();
            using var app = new App("--delay");
            // Waits up to 60 seconds, because the delay alone takes 10.
            Assert.StartsWith("page: ", app.Next(60));
            Assert.True(watch.Elapsed.TotalSeconds >= 10);
        }

        [Fact]
        public void WrongKeysAreRefusedAndNotStored()
        {
            File.Delete(License);
            using (var app = new App())
            {
                // Drains the page and script lines so that the next line read is the reply to the
                // activation message.
                app.Next();
                app.Next();
                app.Post("activate:ABCD-EFGH-JKLM");
                Assert.Equal("badkey", app.Next());
                app.Post("activate:");
                Assert.Equal("badkey", app.Next());
                Assert.False(File.Exists(License));
            }

            // Writes the key that was just refused straight to the file. The app must still report
            // activated as false.
            File.WriteAllText(License, "ABCD-EFGH-JKLM");
            try
            {
                using var app = new App();
                app.Next();
                Assert.Matches(PageScript, app.Next());
            }
            finally { File.Delete(License); }
        }

        [Fact]
        public void LockEndsTheProgramAtTheNextUnlock()
        {
            using var app = new App();
            app.Next();
            app.Next();
            var watch = Stopwatch.StartNew();
            app.Post("lock");
            Assert.True(app.EndsWithin(20));
            // A lower bound only: the program must not end as soon as lock is posted.
            Assert.True(watch.Elapsed.TotalSeconds >= 1.5);
        }

        [Fact]
        public void AltF4IsSuppressed()
        {
            using var form = new Form1("start.html");
            var press = new KeyEventArgs(Keys.Alt | Keys.F4);
            // OnKeyDown is not public, so it is called through reflection, without showing the
            // form.
            typeof(Form1).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { press });
            Assert.True(press.SuppressKeyPress);
        }
    }
}
