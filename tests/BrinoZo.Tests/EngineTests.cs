/*
 * Drives Engine through its public calls, each test building one Engine with Start on the folder
 * from StandIn.Reset and checking its Status reports, capture, audio, layout, recording and output
 * behaviour. StandIn.UseMachine swaps the machine description mid-test to make windows vanish or
 * duplicate and devices change, while StandIn.WaitFor polls until a condition holds. Recordings
 * are read back with Frames, which walks the FLV tag stream for each video frame's composition
 * text. Dispose tears the engine down and waits for Engine.CanInitialize, since a second Engine is
 * refused while one is alive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BrinoZo.Tests
{
    /// <summary>
    /// Engine on the stand-in: the calls that the window makes and those it leaves to callers.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a class instance per test, so every test gets a freshly reset folder.
        /// </summary>
        readonly string folder = StandIn.Reset();
        /// <summary>
        /// Adds are locked because Status can be raised off the test thread.
        /// </summary>
        readonly List<string> reports = new List<string>();
        Engine engine;

        Engine Start()
        {
            // Status is subscribed before Initialize so reports raised during initialization are
            // captured.
            engine = new Engine();
            engine.Status += text => { lock (reports) reports.Add(text); };
            engine.Initialize(Engine.DefaultObsPath, 1280, 720, 30);
            return engine;
        }

        public void Dispose()
        {
            // A test can fail before calling Start, leaving engine null.
            if (engine != null) engine.Dispose();
            // Waits until a new Engine may initialize, so the next test's Start is not refused.
            StandIn.WaitFor(() => Engine.CanInitialize);
        }

        /// <summary>
        /// Returns the id of the first option whose display name starts with name; First throws
        /// when none matches.
        /// </summary>
        string Id(string name) => engine.GetCaptureSources().First(option => option.Name.StartsWith(name)).Id;

        /// <summary>
        /// Shows the source full-canvas at 1280x720 and in a 720x405 rectangle at y 438 for the
        /// portrait canvas, ending at y 843 inside its 1280 height.
        /// </summary>
        void Show(string id) => engine.SwitchScene(id, true, false, null, "Test", null, new Rectangle(0, 0, 1280, 720), Rectangle.Empty, null, new Rectangle(0, 438, 720, 405), Rectangle.Empty);

        /// <summary>
        /// The composition texts of an FLV file's video frames, as the stand-in writes them.
        /// </summary>
        static List<string> Frames(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            var frames = new List<string>();
            // An FLV file opens with a 9-byte header and a 4-byte previous-tag size, so the first
            // tag is at 13; the loop needs a whole 11-byte tag header left.
            for (int at = 13; at + 11 <= data.Length;)
            {
                // Bytes 1 to 3 of the tag header are the big-endian data size, so 00 01 2C gives
                // 300.
                int size = data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
                // Type 9 is a video tag; its data starts at at + 11 with five header bytes, so the
                // text is at at + 16 and size - 5 long, with padding trimmed. A truncated last tag
                // is skipped.
                if (data[at] == 9 && at + 11 + size <= data.Length) frames.Add(Encoding.UTF8.GetString(data, at + 16, size - 5).TrimEnd(' ', '\0'));
                // Skips the header, the data and the 4-byte previous-tag size, so a 300-byte tag
                // advances at by 315.
                at += 11 + size + 4;
            }
            return frames;
        }

        string Record(Action during = null)
        {
            string file = Path.Combine(folder, "test.flv");
            engine.StartTestRecording(file, "obs_x264", 1000);
            // More than 10 recorded frames make sure frames exist from before during runs.
            Assert.True(StandIn.WaitFor(() => SelfTest.ReadRecordingFrames(engine.GetStats()) > 10));
            during?.Invoke();
            // Stopping after during makes the last frames show the state during left.
            engine.StopTestRecording();
            return file;
        }

        [Fact]
        public void InitializeRefusesAWrongOrIncompleteFolder()
        {
            // A fresh Engine is refused each time, and CanInitialize at the end shows no refusal
            // left it initialized.
            var wrong = new Engine();
            // The test folder holds no OBS install, so a missing file is reported.
            Assert.Throws<FileNotFoundException>(() => wrong.Initialize(folder, 1280, 720, 30));
            string incomplete = Path.Combine(folder, "obs");
            Directory.CreateDirectory(Path.Combine(incomplete, "bin", "64bit"));
            // Only obs64.exe and obs.dll are copied into bin\64bit, so the files are found but a
            // required directory is not.
            foreach (string name in new[] { "obs64.exe", "obs.dll" }) File.Copy(Path.Combine(Engine.DefaultObsPath, "bin", "64bit", name), Path.Combine(incomplete, "bin", "64bit", name));
            Assert.Throws<DirectoryNotFoundException>(() => wrong.Initialize(incomplete, 1280, 720, 30));
            // A width of 1281 is an argument error, while Start uses 1280.
            Assert.Throws<ArgumentException>(() => wrong.Initialize(Engine.DefaultObsPath, 1281, 720, 30));
            Assert.True(Engine.CanInitialize);
        }

        [Fact]
        public void StatusReportsTheEngineAndTheMissingOptionalModule()
        {
            Start();
            // The ready report names the version, the canvas from Initialize and that nothing is
            // captured yet.
            Assert.Contains("Native engine ready: OBS 30.1.2, 1280x720 @ 30 FPS. No screen or audio device is captured until selected.", reports);
            // A missing optional module is reported without failing Initialize.
            Assert.Contains("Optional native module unavailable: obs-qsv11.", reports);
            Assert.Equal(new[] { "jim_nvenc", "obs_x264" }, engine.EncoderIds);
            // A second Engine is refused while this one is initialized.
            Assert.Throws<InvalidOperationException>(() => new Engine().Initialize(Engine.DefaultObsPath, 1280, 720, 30));
        }

        [Fact]
        public void CaptureSourcesListWindowsAndDisplays()
        {
            Start();
            CaptureOption[] options = engine.GetCaptureSources();
            // Windows are listed by title with their executable in brackets, then displays with
            // device name and size.
            Assert.Equal(new[] { "Music Player [player.exe]", "Pixel Racer [racer.exe]", "Stream Notes - Web Browser [browser.exe]", @"Display \\.\DISPLAY1 (1920x1080)" }, options.Select(option => option.Name));
            // Music Player is listed but unavailable; the refusal test shows it must be restored
            // first.
            Assert.Equal(new[] { false, true, true, true }, options.Select(option => option.Available));
        }

        [Fact]
        public void SwitchSceneCapturesAWindowThenADisplay()
        {
            Start();
            // Nothing is captured until a source is selected, matching the ready report.
            Assert.False(engine.CaptureReady);
            Show(Id("Pixel Racer"));
            Assert.True(engine.CaptureReady);
            Show(Id("Display"));
            Assert.True(engine.CaptureReady);
            Assert.Equal("Selected scene is ready. Wide and portrait views share their sources.", engine.GetCaptureStatus());
        }

        [Fact]
        public void SetDisplayTakesTheDisplayByIndex()
        {
            Start();
            // The default machine has one display, so index 1 is out of range.
            engine.SetDisplay(0, false);
            Assert.True(engine.CaptureReady);
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.SetDisplay(1, false));
        }

        [Fact]
        public void AMissingMinimizedOrAmbiguousWindowIsRefusedAndTheSceneKept()
        {
            // Adds a second window with the same title and executable; the {0} slot is filled with
            // PixelRacerWindow or OtherWindow to give two different refusals.
            string twin = StandIn.DefaultMachine + "\nwindow 7070 640 480 visible Pixel Racer|{0}|C:\\Games\\PixelRacer\\racer.exe\n";
            Start();
            string racer = Id("Pixel Racer");
            // Stream Notes is shown first so the test can check it stays the scene after every
            // refused switch.
            Show(Id("Stream Notes"));
            Assert.Contains("unavailable", Assert.Throws<InvalidOperationException>(() => Show("window:missing")).Message);
            // Music Player is refused with a message asking to restore the window.
            Assert.StartsWith("Restore the selected window", Assert.Throws<InvalidOperationException>(() => Show(Id("Music Player"))).Message);
            StandIn.UseMachine(string.Format(twin, "PixelRacerWindow"), folder);
            // Filled with PixelRacerWindow, both windows match the selection.
            Assert.StartsWith("Several windows match", Assert.Throws<InvalidOperationException>(() => Show(racer)).Message);
            StandIn.UseMachine(string.Format(twin, "OtherWindow"), folder);
            // Filled with OtherWindow, another window shares the title.
            Assert.StartsWith("Another window has the same title", Assert.Throws<InvalidOperationException>(() => Show(racer)).Message);
#pragma warning disable CS0618
            // The obsolete window query still reports Stream Notes, so the refusals kept the
            // scene.
            Assert.StartsWith("Stream Notes", engine.GetFortniteWindow().Title);
#pragma warning restore CS0618
            Assert.True(engine.CaptureReady);
        }

        [Fact]
        public void AWindowClosedWhileCapturedIsHidden()
        {
            Start();
            Show(Id("Pixel Racer"));
            string file = Record(delegate
            {
                // Commenting out the window 4242 line closes the captured window while recording.
                StandIn.UseMachine(StandIn.DefaultMachine.Replace("window 4242", "# window 4242"), folder);
                // The engine notices the close by itself and drops capture readiness.
                Assert.True(StandIn.WaitFor(() => !engine.CaptureReady));
                // Keeps recording so frames after the close reach the file.
                Thread.Sleep(300);
            });
            Assert.StartsWith("The selected source is unavailable", engine.GetCaptureStatus());
            Assert.Contains("BrinoZo explicitly selected Window 0,0 1280x720", Frames(file).First());
            // The first frame shows the window and the last does not, so a closed window is
            // hidden.
            Assert.DoesNotContain("BrinoZo explicitly selected Window", Frames(file).Last());
        }

#pragma warning disable CS0618
        [Fact]
        public void ObsoleteCallsFollowTheSelectedSource()
        {
            Start();
            // The obsolete call refuses until a window source is selected.
            Assert.Throws<InvalidOperationException>(() => engine.SetFortniteCapture());
            Assert.False(engine.GetFortniteWindow().Available);
            // Once SetCaptureSource selects a window, the obsolete calls report it.
            engine.SetCaptureSource(Id("Pixel Racer"), true);
            engine.SetFortniteCapture();
            FortniteWindowInfo window = engine.GetFortniteWindow();
            Assert.True(window.Available);
            Assert.Equal("Pixel Racer [racer.exe]", window.Title);
        }
#pragma warning restore CS0618

        [Fact]
        public void SetCameraNeedsAListedCamera()
        {
            Start();
            Assert.Equal("cam-usb-1 USB Video Camera", string.Join(";", engine.GetCameraDevices().Select(camera => camera.Id + " " + camera.Name)));
            // An empty id and an unlisted id are refused with different messages.
            Assert.StartsWith("Choose a camera", Assert.Throws<InvalidOperationException>(() => engine.SetCamera(true, "")).Message);
            Assert.StartsWith("The selected camera is unavailable", Assert.Throws<InvalidOperationException>(() => engine.SetCamera(true, "cam-gone")).Message);
            engine.SetCamera(true, "cam-usb-1");
            Assert.True(engine.CameraReady);
            // A camera alone makes capture ready.
            Assert.True(engine.CaptureReady);
            // Places the camera at 960,540 with size 320x180, so it ends exactly at 1280,720.
            engine.ApplyLayout("Test", null, new Rectangle(0, 0, 1280, 720), new Rectangle(960, 540, 320, 180), null, Rectangle.Empty, Rectangle.Empty, false);
            engine.SetCaptureSource(Id("Pixel Racer"), true);
            // Selecting a window afterwards keeps the camera enabled.
            Assert.True(engine.CameraEnabled);
            Assert.DoesNotContain("camera", Frames(Record()).Last());
            engine.SetCamera(false, "");
            Assert.False(engine.CameraEnabled);
        }

        [Fact]
        public void AudioDevicesLevelsAndMutes()
        {
            // Raises the headset level from -18 to 0 dB so the limiter's effect can be seen.
            StandIn.UseMachine(StandIn.DefaultMachine.Replace("mic-headset -18", "mic-headset 0"), folder);
            Start();
            // The Windows default entry is listed before named devices.
            Assert.Equal("default Windows default microphone;mic-headset Headset Microphone", string.Join(";", engine.GetAudioDevices(true).Select(device => device.Id + " " + device.Name)));
            Assert.StartsWith("The selected microphone device is unavailable", Assert.Throws<InvalidOperationException>(() => engine.SetAudio(false, true, "default", "mic-gone")).Message);
            engine.SetAudio(true, true);
            // Levels arrive through meter callbacks, so the test polls.
            Assert.True(StandIn.WaitFor(() => engine.GetAudioLevels().MicDb == 0 && engine.GetAudioLevels().DesktopDb == -12));
            engine.SetMicrophoneLimiter(true);
            // With the limiter on, the 0 dB microphone reads -1 dB.
            Assert.True(StandIn.WaitFor(() => engine.GetAudioLevels().MicDb == -1));
            engine.SetMuted(true, false);
            // Status lines are joined with CRLF, desktop first.
            Assert.Equal("Desktop: muted.\r\nMicrophone: audio detected.", engine.GetAudioStatus());
            engine.SetAudio(false, true);
            Assert.False(engine.GetAudioLevels().DesktopEnabled);
        }

        [Fact]
        public void ApplyLayoutPlacesTheCaptureAndRefusesWhatDoesNotFit()
        {
            Start();
            Show(Id("Pixel Racer"));
            // A rectangle one pixel wider than the canvas is refused.
            Assert.Throws<ArgumentException>(() => engine.ApplyLayout("Test", null, new Rectangle(0, 0, 1281, 720), Rectangle.Empty, null, Rectangle.Empty, Rectangle.Empty, false));
            // An 81-character layout name is refused.
            Assert.Throws<ArgumentException>(() => engine.ApplyLayout(new string('x', 81), null, Rectangle.Empty, Rectangle.Empty, null, Rectangle.Empty, Rectangle.Empty, false));
            // Places the capture in the bottom-right quarter: 640,360 plus 640x360 ends at
            // 1280,720.
            engine.ApplyLayout("Test", null, new Rectangle(640, 360, 640, 360), Rectangle.Empty, null, Rectangle.Empty, Rectangle.Empty, false);
            Assert.Contains("BrinoZo explicitly selected Window 640,360 640x360", Frames(Record()).Last());
            // An empty capture rectangle removes the capture, so capture is no longer ready.
            engine.ApplyLayout("Test", null, Rectangle.Empty, Rectangle.Empty, null, Rectangle.Empty, Rectangle.Empty, false);
            Assert.False(engine.CaptureReady);
        }

        [Fact]
        public void SetGamingLayoutAddsAndRemovesThePortraitCanvas()
        {
            Start();
            Show(Id("Pixel Racer"));
            // true adds the portrait canvas; the call without it removes that canvas and keeps the
            // wide one.
            engine.SetGamingLayout("Test", true);
            Assert.True(engine.IsCanvasReady(true));
            engine.SetGamingLayout("Test");
            Assert.False(engine.IsCanvasReady(true));
            Assert.True(engine.IsCanvasReady(false));
        }

        [Fact]
        public void PauseShowsTheBreakSlateAndSilencesTheProgram()
        {
            Start();
            Show(Id("Pixel Racer"));
            // Only the microphone is enabled, so pause's mute can be checked on it.
            engine.SetAudio(false, true);
            string file = Record(delegate
            {
                engine.SetPaused(true);
                Assert.True(engine.GetAudioLevels().MicMuted);
                Thread.Sleep(300);
            });
            Assert.Equal("Paused: break slate and silent program audio. Outputs stay connected.", engine.GetCaptureStatus());
            // The last frame holds only the break slate over the whole canvas.
            Assert.Equal("1280x720; BrinoZo break slate 0,0 1280x720", Frames(file).Last());
            engine.SetPaused(false);
            Assert.False(engine.GetAudioLevels().MicMuted);
        }

        [Fact]
        public void ATestRecordingWritesFramesOfTheScene()
        {
            Start();
            Show(Id("Pixel Racer"));
            // An .mp4 path is refused; test recordings are FLV, which Frames reads.
            Assert.Throws<ArgumentException>(() => engine.StartTestRecording(Path.Combine(folder, "test.mp4"), "obs_x264", 1000));
            string file = Record();
            // More than 1 KB shows frame data was written.
            Assert.True(new FileInfo(file).Length > 1024);
            Assert.True(Frames(file).Count > 10);
            // The composition text lists the canvas size, then the background and the window in
            // that order.
            Assert.Equal("1280x720; BrinoZo background color 0,0 1280x720; BrinoZo explicitly selected Window 0,0 1280x720", Frames(file).Last());
            // Starting again on an existing file is refused with IOException.
            Assert.Throws<IOException>(() => engine.StartTestRecording(file, "obs_x264", 1000));
        }

        [Fact]
        public void OutputsSendToEveryDestinationWithTheirOwnEncoder()
        {
            // Port 0 lets the system choose a free port; each listener receives one destination's
            // connection.
            var wide = new TcpListener(IPAddress.Loopback, 0);
            var portrait = new TcpListener(IPAddress.Loopback, 0);
            wide.Start(); portrait.Start();
            try
            {
                Start();
                Show(Id("Pixel Racer"));
                engine.SetGamingLayout("Test", true);
                // Both destinations stream at once, the second flagged Portrait.
                engine.StartOutputs(new[] {
                    new Destination { Name = "YouTube", Server = "rtmp://127.0.0.1:" + ((IPEndPoint)wide.LocalEndpoint).Port + "/live2", Key = "wide-key", Enabled = true },
                    new Destination { Name = "TikTok", Server = "rtmp://127.0.0.1:" + ((IPEndPoint)portrait.LocalEndpoint).Port + "/live", Key = "tall-key", Enabled = true, Portrait = true } }, "obs_x264", 2500, 1500);
                // The first line carries the app path and key, showing each destination got its
                // own server and key.
                Assert.StartsWith("BRINOZO-STANDIN-RTMP /live2 wide-key", new StreamReader(wide.AcceptTcpClient().GetStream()).ReadLine());
                Assert.StartsWith("BRINOZO-STANDIN-RTMP /live tall-key", new StreamReader(portrait.AcceptTcpClient().GetStream()).ReadLine());
                Assert.True(StandIn.WaitFor(() => engine.GetStats().Contains("YouTube: Sending") && engine.GetStats().Contains("TikTok: Sending")));
                Assert.True(engine.OutputsActive);
                // Stats give each output's size: 1280x720 for the wide one and 720x1280 for the
                // portrait one.
                Assert.Contains("network-dropped frames | 1280x720", engine.GetStats());
                Assert.Contains("network-dropped frames | 720x1280", engine.GetStats());
                // Starting outputs again while they are active is refused.
                Assert.Throws<InvalidOperationException>(() => engine.StartOutputs(new[] { new Destination { Name = "Kick", Server = "rtmp://127.0.0.1:1/app", Key = "k", Enabled = true } }, "obs_x264", 2500));
                engine.StopOutputs();
                Assert.False(engine.OutputsActive);
            }
            finally { wide.Stop(); portrait.Stop(); }
        }

        [Fact]
        public void ARefusedConnectionIsReported()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            // Stopping the listener after reading its port leaves a port with no listener, so the
            // connection is refused.
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Start();
            // A server that is not rtmp is refused before anything starts.
            Assert.Throws<ArgumentException>(() => engine.StartOutputs(new[] { new Destination { Name = "Twitch", Server = "http://127.0.0.1/app", Key = "k", Enabled = true } }, "obs_x264", 2500));
            Assert.Throws<ArgumentException>(() => engine.StartOutputs(new Destination[0], "obs_x264", 2500));
            // The start itself does not throw; the failure shows later in stats and Status.
            engine.StartOutputs(new[] { new Destination { Name = "Twitch", Server = "rtmp://127.0.0.1:" + port + "/app", Key = "k", Enabled = true } }, "obs_x264", 2500);
            Assert.True(StandIn.WaitFor(() => engine.GetStats().Contains("Twitch: Connection failed")));
            Assert.False(engine.OutputsActive);
            Assert.Contains("Twitch: Connection failed.", reports);
        }

        [Fact]
        public void VirtualCameraAlwaysRefuses()
        {
            Start();
            Assert.Throws<NotSupportedException>(() => engine.StartVirtualCamera());
            // Stopping is accepted even when nothing started.
            engine.StopVirtualCamera();
            Assert.False(engine.VirtualCameraActive);
        }

        [Fact]
        public void SelfTestRecordsTheSlateAndNeedsNvencUnlessSoftware()
        {
            // Run returns 0 on a pass and writes self-test.txt into the folder.
            Assert.Equal(0, SelfTest.Run(new[] { "--self-test", folder }));
            string report = File.ReadAllText(Path.Combine(folder, "self-test.txt"));
            // The NVENC encoder is chosen when it is available.
            Assert.Contains("Encoder: jim_nvenc", report);
            Assert.Contains("\nPASS - ", report);
            // With NVENC turned off in the machine description, the run fails with exit code 1.
            StandIn.UseMachine(StandIn.DefaultMachine.Replace("nvenc yes", "nvenc no"), folder);
            Assert.Equal(1, SelfTest.Run(new[] { "--self-test", folder }));
            Assert.Contains("FAIL - InvalidOperationException: No NVENC encoder detected", File.ReadAllText(Path.Combine(folder, "self-test.txt")));
        }
    }
}
