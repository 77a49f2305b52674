/*
 * Runs the built executable as a separate process and checks its exit codes, console text and
 * written files, and also drives Parse and the window in-process. Run overwrites the output and
 * error fields with the last process's streams, so every assertion on them must come right after
 * the call it checks. The cases cover help and language choice, a folder batch with one failing
 * file, the --convert form, the window opened with start options, and arguments that Parse
 * refuses.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SvgPdf.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Both fields hold only the most recent Run; a later Run replaces them.
        /// </summary>
        private string output, error;

        /// <summary>
        /// Runs SvgPdf.exe under Mono as the README's start command does, with the console stand-in
        /// built into stubs/ (XDG_DATA_HOME) preloaded. Redirected output is UTF-8 whatever the locale.
        /// </summary>
        private int Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces stay single
            // arguments; quotes inside an argument are not escaped.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SvgPdf.exe") }
                .Concat(args).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // XDG_DATA_HOME must be set in the test environment, since Path.Combine throws on a
            // null part.
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "libkernel32.so");
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill and stall the child process.
                var errorText = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                error = errorText.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void HelpAndUnknownOptions()
        {
            Assert.Equal(0, Run("--help"));
            Assert.Contains("Návratové kódy: 0", output);
            // The English run shows that --lang before the short help switch changes the usage
            // text, which starts with "Usage:" instead of the Czech heading.
            Assert.Equal(0, Run("--lang", "en", "-h"));
            Assert.StartsWith("Usage:", output);
            Assert.Contains("--convert <input.svg> <output.pdf>", output);
            // An unknown option exits with 2, and the message on standard error carries a prefix
            // in the chosen language.
            Assert.Equal(2, Run("--bogus"));
            Assert.Contains("CHYBA: Neznámá volba: --bogus", error);
            Assert.Equal(2, Run("--lang", "en", "--bogus"));
            Assert.Contains("ERROR: Unknown option: --bogus", error);
        }

        [Fact]
        public void BatchConvertsAFolderAndReportsFailures()
        {
            string folder = TestFiles.Folder(), target = TestFiles.Folder();
            TestFiles.Write(folder, "a.svg", TestFiles.TextSvg("Embedded"));
            TestFiles.Write(folder, "sub/b.svg", TestFiles.TextSvg("Embedded"));
            // This drawing names a family that is not embedded, so the converter refuses it and
            // only the recursive run meets this failure.
            TestFiles.Write(folder, "sub/system.svg", TestFiles.TextSvg("sans-serif"));
            // Without --recursive the sub folder is skipped, so only a.svg is converted, into the
            // PDF folder beside the input, and the exit code is 0.
            Assert.Equal(0, Run(folder));
            Assert.Equal(new[] { "a.pdf" }, Directory.GetFiles(Path.Combine(folder, "PDF")).Select(Path.GetFileName));
            Assert.Contains("Hotovo: a.pdf", output);
            // Recursive into a chosen folder: a and b convert while system.svg fails, so the exit
            // code is 1 and the summary reads 2 PDF, 1 errors.
            Assert.Equal(1, Run("--lang", "en", folder, "--recursive", "--output", target));
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Contains("system.svg", error);
            Assert.Contains("Finished: 2 PDF, 1 errors", output);
        }

        [Fact]
        public void LegacyConvertWritesOneFileAndNeverOverwrites()
        {
            string folder = TestFiles.Folder();
            string input = TestFiles.Write(folder, "in.svg", TestFiles.TextSvg("Embedded")), pdf = Path.Combine(folder, "out.pdf");
            Assert.Equal(0, Run("--convert", input, pdf, "50", "30"));
            byte[] written = File.ReadAllBytes(pdf);
            // 50 × 30 mm is 141.73 × 85.04 pt (50 / 25.4 × 72 and 30 / 25.4 × 72), for both
            // MediaBox and CropBox.
            Assert.Equal(new[] { 141.73, 85.04, 141.73, 85.04 }, TestFiles.PageSize(written));
            // The same target again fails with exit code 1, and the earlier bytes stay untouched,
            // so an existing PDF is never overwritten.
            Assert.Equal(1, Run("--convert", input, pdf, "50", "30"));
            Assert.Equal(written, File.ReadAllBytes(pdf));
            // Only one size after the paths makes four arguments, which RunLegacy refuses, and
            // this form exits with 2.
            Assert.Equal(2, Run("--convert", input, pdf, "50"));
        }

        /// <summary>
        /// Runs what the window's awaits post on the thread that made the window, as its message loop
        /// would. Mono's own context posts to the thread that first made any control, which under
        /// xunit need not be this test's.
        /// </summary>
        private sealed class LoopContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
            /// <summary>
            /// Post only queues the callback, so await continuations run when the test loop below
            /// drains Posted on its own thread.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { Posted.Enqueue(() => callback(state)); }
        }

        [Fact]
        public void GuiQueuesTheInputAndItsConvertButtonConverts()
        {
            // Resets the language to Czech, because the convert button is found by its Czech
            // caption.
            L.Configure(new string[0]);
            string folder = TestFiles.Folder(), target = Path.Combine(TestFiles.Folder(), "out");
            TestFiles.Write(folder, "a.svg", TestFiles.TextSvg("Embedded"));
            TestFiles.Write(folder, "b.svg", TestFiles.TextSvg("Embedded"));
            using (MainForm form = new MainForm(UserSettings.Load(TestFiles.RegistryPath())))
            {
                // The test expects the height box to show 25 for a width of 50, the 2:1 ratio of
                // these 80 × 40 mm drawings, and the page comes out 141.73 × 70.87 pt.
                form.ApplyStartupOptions(CommandLine.Parse(new[] { "--gui", folder, "--output", target, "--width", "50" }));
                form.Show();
                Control[] controls = TestFiles.All(form).ToArray();
                Assert.Equal(2, controls.OfType<ListView>().Single().Items.Count);
                Assert.Equal(1, controls.OfType<ComboBox>().Single(box => box.Name != "languageSelector").SelectedIndex);
                NumericUpDown[] sizes = controls.OfType<NumericUpDown>().ToArray();
                Assert.Equal(new[] { 50m, 25m }, sizes.Select(box => box.Value));
                Assert.Contains(controls, control => control is TextBox && control.Text == target);
                LoopContext loop = new LoopContext();
                SynchronizationContext previous = SynchronizationContext.Current;
                // Installed before the click so that the awaits started by the button capture this
                // context.
                SynchronizationContext.SetSynchronizationContext(loop);
                try
                {
                    controls.OfType<Button>().Single(button => button.Text == "Převést do PDF").PerformClick();
                    Stopwatch waited = Stopwatch.StartNew();
                    // Polls for up to 60 seconds, running queued continuations and pending window
                    // messages, until some control shows the summary.
                    while (!controls.Any(control => control.Text.StartsWith("Dokončeno:")) && waited.Elapsed.TotalSeconds < 60)
                    {
                        Action posted;
                        while (loop.Posted.TryDequeue(out posted)) posted();
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
                Assert.Contains(controls, control => control.Text.StartsWith("Dokončeno: 2 PDF, 0 chyb"));
                form.Close();
            }
            Assert.Equal(new[] { 141.73, 70.87, 141.73, 70.87 }, TestFiles.PageSize(File.ReadAllBytes(Path.Combine(target, "a.pdf"))));
            Assert.True(File.Exists(Path.Combine(target, "b.pdf")));
        }

        [Fact]
        public void ParseRefusesWhatItCannotRun()
        {
            L.Configure(new string[0]);
            string[][] refused = {
                new[] { "a.svg", "--bogus" }, new[] { "a.svg", "--output" }, new[] { "a.svg", "b.svg" }, new[] { "a.svg", "--width", "1,5" },
                new[] { "a.svg", "--height", "-1" }, new[] { "a.svg", "--width", "NaN" }, new[] { "--recursive" }
            };
            foreach (string[] args in refused)
                Assert.Throws<ArgumentException>(() => CommandLine.Parse(args));
            CommandOptions options = CommandLine.Parse(new[] { "--gui" });
            Assert.True(options.Gui);
            Assert.Null(options.Input);
            // CollectFiles refuses a path that is neither a file nor a folder with
            // ArgumentException, not with an IO exception.
            Assert.Throws<ArgumentException>(() => CommandLine.CollectFiles(Path.Combine(TestFiles.Folder(), "missing"), false));
        }
    }
}
