/*
 * Parses the command line and picks one of three paths: a synthetic recording self-test, a render
 * of the idle main window to a given path with a text description beside it, or the normal
 * interactive window. ShouldAutoGoLive runs before any of these, so a --go-live flag mixed with
 * other arguments ends startup with exit code 2. The interactive path is guarded by a named mutex
 * in the session-local namespace, so only one window per logon session can run. The self-test
 * starts the Engine, records for eight one-second samples, stops it, and writes a PASS or FAIL
 * report, returning 0 or 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrinoZo
{
    public class Destination { public string Name, Server, Key; public bool Enabled, Portrait; }

    internal static class Program
    {
        /// <summary>
        /// Returns true only when --go-live is the sole argument. Example: {"--go-live"} gives
        /// true, {"--go-live", "--self-test"} throws, {"--go-live", "--go-live"} also throws
        /// because the length is 2, and {"--self-test"} gives false.
        /// </summary>
        internal static bool ShouldAutoGoLive(string[] args)
        {
            bool requested = Array.IndexOf(args, "--go-live") >= 0;
            if (requested && args.Length != 1)
                throw new ArgumentException("Use --go-live by itself. Combining publishing with setup or diagnostic arguments is blocked.");
            return requested;
        }
        [STAThread]
        static int Main(string[] args)
        {
            // Both calls must run before the first form or control is created, which is why they
            // come before any argument handling.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool autoGoLive;
            try { autoGoLive = ShouldAutoGoLive(args); }
            catch (ArgumentException exception)
            {
                // A bad combination is shown in a message box and exits with 2, the same code used
                // when --render-ui has no path.
                MessageBox.Show(exception.Message, "BrinoZo");
                return 2;
            }
            // Only the first argument selects a mode; because --go-live must stand alone,
            // autoGoLive is always false once this branch or the render branch is reached.
            if (args.Length > 0 && args[0] == "--self-test") return SelfTest.Run(args);
            if (args.Length > 0 && args[0] == "--render-ui")
            {
                // The second argument is the output path passed to RenderIdleInterface, and it is
                // required.
                if (args.Length < 2) return 2;
                // Both constructor flags are false here, unlike the interactive path, which passes
                // true and the parsed go-live flag.
                using (var form = new MainForm(false, false))
                {
                    if (args.Length > 2 && args[2] == "--small") form.ClientSize = new Size(800, 570);
                    form.Show();
                    // No message loop runs in this mode, so DoEvents lets pending layout and paint
                    // messages run before the tab switch and again before the render.
                    Application.DoEvents();
                    // The optional third argument selects the tab index: --destinations gives 0,
                    // --optional 1, --hotkeys 3, and anything else or nothing gives 2.
                    form.SelectOutputTab(args.Length > 2 && args[2] == "--optional" ? 1
                        : (args.Length > 2 && args[2] == "--hotkeys" ? 3
                        : (args.Length > 2 && args[2] == "--destinations" ? 0 : 2)));
                    Application.DoEvents();
                    form.RenderIdleInterface(args[1]);
                    // The description is written to the output path with .txt appended, so out.png
                    // produces out.png.txt.
                    File.WriteAllText(args[1] + ".txt", form.DescribeUi());
                    form.Close();
                }
                return 0;
            }
            bool ownsSingleInstance;
            // Passing true asks for ownership on creation; the out flag is false when another
            // process in the same session already holds the name.
            using (var singleInstance = new Mutex(true, @"Local\BrinoZo.Fortnite.Studio", out ownsSingleInstance))
            {
                if (!ownsSingleInstance)
                {
                    MessageBox.Show("BrinoZo is already running. Use Start selected in the existing window; no second broadcast was started.", "BrinoZo");
                    return 0;
                }
                // The finally block releases ownership even if the form throws, and the using
                // block then disposes the handle.
                try { Application.Run(new MainForm(true, autoGoLive)); }
                finally { singleInstance.ReleaseMutex(); }
            }
            return 0;
        }
    }

    internal static class SelfTest
    {
        /// <summary>
        /// Regex.Match returns only the first matching line. For example, "Local recording: x |
        /// 1234 frames" yields 1234. Null text, no match, or a number too large for long all give
        /// 0, which Run treats as no frames.
        /// </summary>
        internal static long ReadRecordingFrames(string text)
        {
            Match match = Regex.Match(text ?? "", @"Local recording: [^\r\n]*\| ([0-9]+) frames");
            long frames;
            return match.Success && long.TryParse(match.Groups[1].Value, out frames) ? frames : 0;
        }
        internal static int Run(string[] args)
        {
            // The second argument, when present, is resolved against the current directory;
            // otherwise results go to test-results beside the executable.
            string resultsDirectory = args.Length > 1
                ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results");
            Directory.CreateDirectory(resultsDirectory);
            string summary = Path.Combine(resultsDirectory, "self-test.txt");
            var report = new System.Text.StringBuilder();
            try
            {
                // The "o" format writes a round-trip ISO 8601 UTC timestamp.
                report.AppendLine("BrinoZo local synthetic test " + DateTime.UtcNow.ToString("o"));
                report.AppendLine("No display, microphone, desktop audio or network destination used.");
                using (var engine = new Engine())
                {
                    // The synthetic canvas is 1280x720 at 30 frames per second.
                    engine.Initialize(Engine.DefaultObsPath, 1280, 720, 30);
                    engine.SetTestPattern();
                    report.AppendLine("Encoders: " + string.Join(", ", engine.EncoderIds));
                    string encoder = null;
                    // Takes the first reported encoder id containing "nvenc", ignoring case.
                    foreach (string candidate in engine.EncoderIds)
                        if (candidate.IndexOf("nvenc", StringComparison.OrdinalIgnoreCase) >= 0) { encoder = candidate; break; }
                    // A third argument of --software replaces the chosen encoder even when an
                    // "nvenc" id was found.
                    if (args.Length > 2 && args[2] == "--software")
                        encoder = "obs_x264"; // deliberate fallback evidence, never a product claim
                    // With no match and no --software, the test fails here, before any recording
                    // file is created.
                    if (encoder == null) throw new InvalidOperationException("No NVENC encoder detected for the local hardware test.");
                    // The UTC timestamp is precise to 100-nanosecond ticks and ends in Z, so
                    // repeated runs write separate files.
                    string file = Path.Combine(resultsDirectory, "synthetic-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "Z.flv");
                    engine.StartTestRecording(file, encoder, 2500);
                    double peakMemory = 0, peakCpu = 0;
                    long observedFrames = 0;
                    using (var process = Process.GetCurrentProcess())
                    {
                    // This baseline CPU time is taken before the first sleep, so the first sample
                    // measures the first second of recording.
                    TimeSpan lastCpu = process.TotalProcessorTime;
                    var sampleClock = Stopwatch.StartNew();
                    double lastElapsed = 0;
                    for (int sample = 0; sample < 8; sample++)
                    {
                        Thread.Sleep(1000);
                        string stats = engine.GetStats();
                        report.AppendLine(stats);
                        // Checked after every sample, so a recording that stops early fails the
                        // test instead of reporting stale figures.
                        if (!engine.RecordingActive)
                            throw new InvalidOperationException("Local recording stopped before the eight-second test finished.");
                        // This is overwritten each second, so only the count from the last sample
                        // reaches the check after the loop.
                        observedFrames = ReadRecordingFrames(stats);
                        process.Refresh();
                        double elapsed = sampleClock.Elapsed.TotalSeconds;
                        TimeSpan currentCpu = process.TotalProcessorTime;
                        // CPU seconds used divided by wall seconds elapsed, spread across all
                        // logical processors. Example: 0.5 s of CPU over 1.0 s on 8 processors
                        // gives 0.5 / 1 / 8 * 100 = 6.25%. The .001 floor prevents division by
                        // zero.
                        double cpu = (currentCpu - lastCpu).TotalSeconds / Math.Max(.001, elapsed - lastElapsed)
                            / Environment.ProcessorCount * 100.0;
                        lastCpu = currentCpu; lastElapsed = elapsed;
                        // Converts working-set bytes to MiB.
                        double memoryMb = process.WorkingSet64 / 1048576.0;
                        peakCpu = Math.Max(peakCpu, cpu); peakMemory = Math.Max(peakMemory, memoryMb);
                        report.AppendLine("Process sample: " + memoryMb.ToString("0.0") + " MB; " + cpu.ToString("0.0") + "% CPU (normalized across logical processors)");
                    }
                    }
                    // This uses the last sampled stats and is checked before StopTestRecording.
                    if (observedFrames <= 0)
                        throw new InvalidOperationException("The recording output did not report any video frames.");
                    engine.StopTestRecording();
                    report.AppendLine("Encoder: " + encoder);
                    report.AppendLine("Peak sampled process memory MB: " + peakMemory.ToString("0.0"));
                    report.AppendLine("Peak sampled process CPU percent: " + peakCpu.ToString("0.0"));
                    report.AppendLine("Native video frames before stop: " + observedFrames);
                    // The file must exist and hold at least 1024 bytes after the recording is
                    // stopped.
                    if (!File.Exists(file) || new FileInfo(file).Length < 1024) throw new InvalidOperationException("Local recording is missing or too small.");
                    report.AppendLine("Recording file: " + file);
                    report.AppendLine("Recording bytes: " + new FileInfo(file).Length);
                }
                // Reached only after the engine block has finished, including disposal of the
                // engine.
                report.AppendLine("PASS - local output stayed active and created a test file with reported video frames; review playback. Platform streaming, audio capture, and game performance are untested.");
                File.WriteAllText(summary, report.ToString());
                return 0;
            }
            catch (Exception exception)
            {
                // The report keeps every line gathered before the failure and then adds the
                // exception type and message. Failures before the try, such as creating the
                // results folder, are not caught here.
                report.AppendLine("FAIL - " + exception.GetType().Name + ": " + exception.Message);
                File.WriteAllText(summary, report.ToString());
                return 1;
            }
        }
    }
}
