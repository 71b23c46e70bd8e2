/*
 * Drives MainForm only through its own buttons, check boxes and private fields, which
 * StandIn.Field reads by name, and polls the form with StandIn.WaitFor instead of fixed sleeps.
 * Each test opens the window through the base class, picks a capture source and then checks label
 * and status texts, the Engine's flags and, for streams, what local TcpListeners receive. Actions
 * that may prompt run through StandIn.Answer. The tests compare its result with the expected
 * prompt text, or with null when no prompt should appear. Streaming tests end with StopOutputs in
 * a finally block, so a failed assertion still ends every output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BrinoZo.Tests
{
    /// <summary>
    /// The live window jobs: capture, scenes, pause, audio, preview, recording, streaming,
    /// launch of the saved setup, hotkeys and tray, driven through MainForm's own controls.
    /// </summary>
    public class LiveWindowTests : WindowTest
    {
        Button Button(string name) { return StandIn.Field<Button>(form, name); }
        string CaptureState { get { return StandIn.Field<Label>(form, "captureState").Text; } }
        /// <summary>
        /// Read again on each use, so it turns null once the form drops its engine after capture
        /// stops.
        /// </summary>
        Engine Engine { get { return StandIn.Field<Engine>(form, "engine"); } }
        MixerStrip Strip(string name) { return StandIn.Field<MixerStrip>(form, name); }
        /// <summary>
        /// Destinations are matched by the Name of their PlatformFields entry; an unknown name
        /// gives null.
        /// </summary>
        PlatformFields Platform(string name) { return StandIn.Field<System.Collections.Generic.List<PlatformFields>>(form, "platforms").Find(p => p.Name == name); }

        /// <summary>Chooses a capture source in the selected scene.</summary>
        void Source(string prefix)
        {
            // Refreshing first fills captureChoice with the current sources before one is picked.
            StandIn.Find<Button>(form, "Refresh sources").PerformClick();
            Choose(StandIn.Field<ComboBox>(form, "captureChoice"), prefix);
        }

        void Capture(string scene = "Main")
        {
            // Starting capture must show no prompt, and the wait ends once the state label names
            // the scene, with Status as the failure text.
            Assert.Null(StandIn.Answer(Button("captureButton").PerformClick));
            Assert.True(StandIn.WaitFor(() => CaptureState == "Active: " + scene), Status);
        }

        void Destination(string name, string server, string key)
        {
            PlatformFields p = Platform(name);
            p.Enabled.Checked = true; p.Server.Text = server; p.Key.Text = key;
            // Only platforms that have a ReadyAck box get it ticked, so that launch check passes
            // unless a test clears it.
            if (p.ReadyAck != null) p.ReadyAck.Checked = true;
        }

        static string Receive(TcpClient client, string expected, int milliseconds = 10000)
        {
            var text = new StringBuilder(); var buffer = new byte[65536];
            // The short read timeout makes a blocked Read throw IOException every 500 ms, which
            // pumps the message loop with DoEvents and lets the deadline be rechecked.
            client.ReceiveTimeout = 500;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!text.ToString().Contains(expected) && DateTime.UtcNow < deadline)
            {
                // A zero-byte read means the sender closed, so the loop stops; whatever arrived is
                // returned even without expected, so the caller's assertion shows it.
                try { int n = client.GetStream().Read(buffer, 0, buffer.Length); if (n == 0) break; text.Append(Encoding.ASCII.GetString(buffer, 0, n)); }
                catch (IOException) { Application.DoEvents(); }
            }
            return text.ToString();
        }

        static TcpClient Accept(TcpListener listener)
        {
            // Accepting asynchronously lets the test poll with WaitFor instead of blocking in
            // AcceptTcpClient; Result is read only after the wait succeeded, so it does not block.
            var pending = listener.AcceptTcpClientAsync();
            Assert.True(StandIn.WaitFor(() => pending.IsCompleted, 15000));
            return pending.Result;
        }

        /// <summary>Stops what still sends, so that closing the window asks nothing.</summary>
        void StopOutputs()
        {
            if (form == null || form.IsDisposed || Engine == null) return;
            // Waiting for Idle first lets a start or stop still running finish before the stop
            // click.
            StandIn.WaitFor(Idle);
            Button("stopButton").PerformClick();
            StandIn.WaitFor(() => Idle() && !Engine.OutputsActive && !Engine.RecordingActive);
        }

        /// <summary>
        /// The listeners bind port 0, so the port the system picked is read back for the
        /// destination URL.
        /// </summary>
        static string Port(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port.ToString(); }

        [Fact]
        public void CaptureSelectedWindowBecomesActiveAndStopAsksWhileRecording()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            Button("recordButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.RecordingActive));
            // While recording, stopping capture asks first, and answering No must leave the
            // recording running.
            Assert.Equal("Stop capture and every active output?", StandIn.Answer(Button("captureButton").PerformClick, DialogResult.No));
            Assert.True(Engine.RecordingActive);
            StandIn.Answer(Button("captureButton").PerformClick, DialogResult.Yes);
            // Yes stops every output and drops the engine, so the property turns null.
            Assert.True(StandIn.WaitFor(() => Engine == null && Idle()), Status);
            Assert.True(StandIn.WaitFor(() => CaptureState == "Not capturing"));
        }

        [Fact]
        public void WrongEngineFolderGivesTheFolderMessageAndStaysIdle()
        {
            Open();
            Source("Display");
            // A folder without the engine files makes capture fail with the folder message and
            // creates no engine.
            StandIn.Field<TextBox>(form, "obsPath").Text = Path.Combine(folder, "not-obs");
            string shown = StandIn.Answer(() => { Button("captureButton").PerformClick(); StandIn.WaitFor(Idle); });
            Assert.Contains("must contain bin/64bit/obs64.exe and obs.dll", shown);
            Assert.Null(Engine);
            Assert.Equal("Capture selected", Button("captureButton").Text);
            // Engine was asserted null above, so this line can only pass if CanInitialize is a
            // static member reached through the type name.
            Assert.True(Engine.CanInitialize);
        }

        [Fact]
        public void ScenesSwitchLiveRollBackAMinimizedWindowAndPauseShowsTheBreakSlate()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            // New adds Scene 2 and selects it, so the next source and Apply go to that scene.
            StandIn.Find<Button>(form, "New").PerformClick();
            Source("Display");
            Button("applySceneButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && CaptureState == "Active: Scene 2"), Status);
            StandIn.Find<Button>(form, "New").PerformClick();
            // Scene 3 gets the listed camera, switched on through cameraEnabled, instead of a
            // capture source.
            StandIn.Find<Button>(form, "List cameras").PerformClick();
            Assert.True(StandIn.WaitFor(Idle));
            Choose(StandIn.Field<ComboBox>(form, "cameraChoice"), "USB Video Camera");
            StandIn.Field<CheckBox>(form, "cameraEnabled").Checked = true;
            Button("applySceneButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && CaptureState == "Active: Scene 3"), Status);

            // Changing one window in the machine description from visible to minimized makes the
            // switch to Main fail, so a prompt appears and the choice falls back to Scene 3 while
            // capture stays there.
            StandIn.UseMachine(StandIn.DefaultMachine.Replace("4242 1280 720 visible", "4242 1280 720 minimized"), folder);
            ComboBox scenes = StandIn.Field<ComboBox>(form, "sceneChoice");
            string shown = StandIn.Answer(() => { scenes.SelectedIndex = 0; StandIn.WaitFor(Idle); });
            Assert.NotNull(shown);
            Assert.Equal("Scene 3", scenes.Text);
            Assert.True(StandIn.WaitFor(() => CaptureState == "Active: Scene 3"));

            Button("recordButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.RecordingActive));
            // Pausing while recording mutes the microphone, relabels the button and puts the break
            // slate into the recording file.
            Button("pauseButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Strip("microphone").Level.Text == "Muted"));
            Assert.Equal("Resume program", Button("pauseButton").Text);
            string recording = StandIn.Field<string>(form, "lastRecording");
            Assert.True(StandIn.WaitFor(() => File.ReadAllText(recording).Contains("BrinoZo break slate")));
            Button("pauseButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Strip("microphone").Level.Text.StartsWith("Signal")));
            // Only text written after resuming is searched, so the camera line shows the program
            // came back from the slate.
            int length = File.ReadAllText(recording).Length;
            Assert.True(StandIn.WaitFor(() => File.ReadAllText(recording).Substring(length).Contains("BrinoZo explicitly selected camera")));
            Button("stopButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && !Engine.RecordingActive));
        }

        [Fact]
        public void TestMicrophoneRunsAMicOnlySessionAndEnablesTheMicDuringCapture()
        {
            Open();
            // The mic test runs without any capture source, which is why desktop audio reads
            // Disabled.
            Button("micTestButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => CaptureState == "Local mic test" && Strip("microphone").Level.Text.StartsWith("Signal")), Status);
            Assert.Equal("Disabled", Strip("desktop").Level.Text);
            Assert.Equal("Stop mic test", Button("micTestButton").Text);
            Button("micTestButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Engine == null && Idle()));

            // With the microphone disabled before capture its strip reads Disabled, and a mic test
            // during capture switches the strip back on.
            Strip("microphone").Enabled.Checked = false;
            Source("Pixel Racer");
            Capture();
            Assert.Equal("Disabled", Strip("microphone").Level.Text);
            Button("micTestButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Strip("microphone").Level.Text.StartsWith("Signal")), Status);
            Assert.True(Strip("microphone").Enabled.Checked);
        }

        [Fact]
        public void MixerListsDevicesAndItsMeterTextsFollowEachChange()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            MixerStrip mic = Strip("microphone"), desktop = Strip("desktop");
            Choose(mic.Device, "Headset Microphone");
            Choose(desktop.Device, "Speakers");
            // The headset level of -18 in the machine description shows as Signal -18.0 dB.
            Assert.True(StandIn.WaitFor(() => Idle() && mic.Level.Text == "Signal -18.0 dB"), mic.Level.Text);
            desktop.Enabled.Checked = false;
            Assert.True(StandIn.WaitFor(() => Idle() && desktop.Level.Text == "Disabled"));
            mic.Muted.Checked = !mic.Muted.Checked;
            Assert.True(StandIn.WaitFor(() => mic.Level.Text == "Muted"));
            mic.Muted.Checked = !mic.Muted.Checked;
            // Volume 50 lowers the shown level by 6 dB, from -18.0 to -24.0.
            mic.Volume.Value = 50;
            Assert.True(StandIn.WaitFor(() => mic.Level.Text == "Signal -24.0 dB"), mic.Level.Text);
            StandIn.Field<CheckBox>(form, "micLimiter").Checked = false;
            Assert.True(StandIn.WaitFor(() => Idle() && !Engine.MicrophoneLimiterEnabled));
            // A headset level of -inf is shown as silence, with a hint to speak.
            StandIn.UseMachine(StandIn.DefaultMachine.Replace("mic-headset -18", "mic-headset -inf"), folder);
            Assert.True(StandIn.WaitFor(() => mic.Level.Text == "Receiving silence - speak to test"), mic.Level.Text);
        }

        [Fact]
        public void PreviewRendersWhileOnAndStopsWhenOff()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            PreviewSurface preview = StandIn.Field<PreviewSurface>(form, "preview");
            CheckBox enabled = StandIn.Field<CheckBox>(form, "previewEnabled");
            enabled.Checked = true;
            // More than five rendered frames shows frames keep coming, not just a first paint.
            Assert.True(StandIn.WaitFor(() => preview.IsRunning && preview.RenderedFrames > 5));
            enabled.Checked = false;
            // Turning preview off stops it at once, so no wait is used.
            Assert.False(preview.IsRunning);
        }

        [Fact]
        public void RecordEightSecondTestWritesAFlvAndEnablesPlayTest()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            // Play test stays off until a finished test file exists, including while it records.
            Assert.False(Button("playButton").Enabled);
            Button("recordButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.RecordingActive));
            Assert.False(Button("playButton").Enabled);
            Assert.True(StandIn.WaitFor(() => Status.StartsWith("Test file created"), 15000), Status);
            string recording = StandIn.Field<string>(form, "lastRecording");
            // The file goes to a recordings folder beside the application, not into the working
            // folder.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recordings"), Path.GetDirectoryName(recording));
            Assert.Equal(".flv", Path.GetExtension(recording));
            Assert.StartsWith("FLV", File.ReadAllText(recording));
            Assert.True(StandIn.WaitFor(() => Button("playButton").Enabled));
            // Play test from the working folder the README starts BrinoZo in, where VLC's stand-in is.
            string log = Path.Combine(folder, "vlc.log"), working = Environment.CurrentDirectory;
            // The environment variable names the log the launched player writes; the working
            // directory is restored in finally so later tests keep theirs.
            Environment.SetEnvironmentVariable("BRINOZO_VLC_LOG", log);
            Environment.CurrentDirectory = StandIn.Stubs;
            try { Assert.Null(StandIn.Answer(Button("playButton").PerformClick)); }
            finally { Environment.CurrentDirectory = working; }
            Assert.StartsWith("Review voice, game sound and sync with headphones", Status);
            // The log must hold exactly one line naming the recording.
            Assert.True(StandIn.WaitFor(() => File.Exists(log) && File.ReadAllText(log) == "vlc: playing " + recording + "\n"), log);
        }

        [Fact]
        public void StartSelectedRefusesEachInvalidDestination()
        {
            Open();
            Source("Pixel Racer");
            Platform("YouTube").Enabled.Checked = false;
            Func<string> start = () => StandIn.Answer(Button("liveButton").PerformClick);
            // Each fix in turn reaches the next launch check, so the messages show the order in
            // which the checks run.
            Assert.Equal("Select at least one destination before launch.", start());
            Destination("Twitch", "http://127.0.0.1/app", "k1");
            Assert.Equal("Twitch needs its publishing server URL.", start());
            Destination("Twitch", "rtmp://127.0.0.1/app", "");
            Assert.Equal("Twitch needs its stream key from the platform dashboard.", start());
            Destination("Twitch", "rtmp://127.0.0.1/app", "k1");
            // The same server apart from a trailing slash, with the same key, counts as one
            // destination; giving Kick the key k2 ends the clash.
            Destination("Kick", "rtmp://127.0.0.1/app/", "k1");
            Assert.Equal("The same publishing destination appears twice.", start());
            Platform("Kick").Key.Text = "k2";
            StandIn.Field<NumericUpDown>(form, "bitrate").Value = 8500;
            // Kick's limit is checked for bitrate above 8000 and, separately, for width above
            // 1920.
            Assert.StartsWith("Kick supports at most 8000 Kbps and 1920x1080.", start());
            StandIn.Field<NumericUpDown>(form, "bitrate").Value = 8000;
            StandIn.Field<NumericUpDown>(form, "width").Value = 2560;
            Assert.StartsWith("Kick supports at most 8000 Kbps and 1920x1080.", start());
            StandIn.Field<NumericUpDown>(form, "width").Value = 1280;
            Platform("Kick").ReadyAck.Checked = false;
            Assert.StartsWith("Set the intended Kick title/category", start());
            Destination("YouTube", "rtmp://127.0.0.1/live2", "k3");
            Platform("YouTube").ReadyAck.Checked = false;
            Assert.StartsWith("Enable Auto-start on the intended YouTube broadcast", start());
            // No refused launch creates an engine.
            Assert.Null(Engine);
        }

        [Fact]
        public void StartSelectedSendsYouTubeAndTikTokAndReportsADroppedListener()
        {
            var youTube = new TcpListener(IPAddress.Loopback, 0); var tikTok = new TcpListener(IPAddress.Loopback, 0);
            youTube.Start(); tikTok.Start();
            try
            {
                Open();
                Source("Pixel Racer");
                Destination("YouTube", "rtmp://127.0.0.1:" + Port(youTube) + "/live2", "yt-key");
                Destination("TikTok", "rtmp://127.0.0.1:" + Port(tikTok) + "/app", "tt-key");
                Button liveButton = Button("liveButton"), stopButton = Button("stopButton");
                // The first click does not start at once: the stop button offers to cancel, and
                // after canceling no engine appears within 4 s.
                liveButton.PerformClick();
                Assert.Equal("Cancel start", stopButton.Text);
                stopButton.PerformClick();
                Assert.StartsWith("Start canceled.", Status);
                Assert.False(StandIn.WaitFor(() => Engine != null, 4000));

                liveButton.PerformClick();
                using (TcpClient wide = Accept(youTube))
                using (TcpClient portrait = Accept(tikTok))
                {
                    // The first line carries the path and stream key; YouTube receives the
                    // 1280x720 output and TikTok a 720x1280 portrait one.
                    Assert.StartsWith("BRINOZO-STANDIN-RTMP /live2 yt-key\n", Receive(wide, "1280x720;"));
                    Assert.StartsWith("BRINOZO-STANDIN-RTMP /app tt-key\n", Receive(portrait, "720x1280;"));
                    TextBox health = StandIn.Field<TextBox>(form, "health");
                    // Both destinations must be listed, and exactly two health lines must read
                    // Sending.
                    Assert.True(StandIn.WaitFor(() => health.Text.Contains("YouTube") && health.Text.Contains("TikTok") && health.Text.Split('\n').Count(l => l.Contains(": Sending")) == 2), health.Text);
                    Assert.Equal("Stop streaming", liveButton.Text);
                    // Recording and playback stay locked while streaming.
                    Assert.False(Button("recordButton").Enabled || Button("playButton").Enabled);
                    liveButton.PerformClick();
                    Assert.True(StandIn.WaitFor(() => Idle() && !Engine.OutputsActive), Status);
                    Assert.StartsWith("Outputs stopped.", Status);
                }

                liveButton.PerformClick();
                TcpClient dropped = Accept(youTube), other = Accept(tikTok);
                // Stopping the listeners and closing the accepted sockets drops both connections;
                // within 30 s the form must report it, keep the last result in health and reset
                // the button.
                youTube.Stop(); tikTok.Stop(); dropped.Close(); other.Close();
                Assert.True(StandIn.WaitFor(() => Status.StartsWith("Network outputs stopped or failed"), 30000), Status);
                TextBox after = StandIn.Field<TextBox>(form, "health");
                Assert.True(StandIn.WaitFor(() => after.Text.Contains("Previous network result") && after.Text.Contains(": Disconnected")), after.Text);
                Assert.Equal("Start selected", liveButton.Text);
            }
            finally { youTube.Stop(); tikTok.Stop(); StopOutputs(); }
        }

        [Fact]
        public void GoLiveStartsTheSavedSetupByItself()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // A first form built with false is filled in and its profile saved, then disposed
                // before Open(true) builds the form that launches the saved setup.
                using (var setup = new MainForm(false))
                {
                    form = setup; setup.Show();
                    Source("Pixel Racer");
                    Destination("YouTube", "rtmp://127.0.0.1:" + Port(listener) + "/live2", "saved-key");
                    ProfileStore.Save(setup.ReadProfile());
                }
                Open(true);
                using (TcpClient client = Accept(listener))
                    Assert.StartsWith("BRINOZO-STANDIN-RTMP /live2 saved-key\n", Receive(client, "1280x720;"));
                Assert.True(StandIn.WaitFor(() => Idle() && Engine.OutputsActive));
                Button("liveButton").PerformClick();
                Assert.True(StandIn.WaitFor(() => Idle() && !Engine.OutputsActive));
            }
            finally { listener.Stop(); StopOutputs(); }
        }

        [Fact]
        public void HotkeysRegisterAllOrNothingAndTheirMessagesRunEachAction()
        {
            Open();
            Source("Pixel Racer");
            StandIn.Find<Button>(form, "New").PerformClick();
            Source("Display");
            var editors = StandIn.Field<System.Collections.Generic.Dictionary<string, TextBox>>(form, "hotkeyEditors");
            CheckBox enabled = StandIn.Field<CheckBox>(form, "hotkeysEnabled");
            Label status = StandIn.Field<Label>(form, "hotkeyStatus");
            HotkeyManager manager = StandIn.Field<HotkeyManager>(form, "hotkeyManager");
            Button apply = StandIn.Find<Button>(form, "Apply hotkeys");
            // Chords follow the order of HotkeyManager.Actions, which gives each action the id
            // 0x4C00 plus its index.
            string[] chords = { "Ctrl+Alt+M", "Ctrl+Alt+D", "Ctrl+Alt+P", "Ctrl+Alt+N", "Ctrl+Alt+B" };
            for (int i = 0; i < chords.Length; i++) editors[HotkeyManager.Actions[i]].Text = chords[i];
            enabled.Checked = true;
            form.SelectOutputTab(3);
            apply.PerformClick();
            Assert.Equal("5 global hotkeys enabled.", status.Text);
            editors["NextScene"].Text = "Ctrl+Q+W";
            // A chord that fails to parse is reported in a prompt and leaves all five
            // registrations in place.
            Assert.StartsWith("Use a chord such as", StandIn.Answer(apply.PerformClick));
            Assert.Equal(5, manager.RegisteredCount);
            editors["NextScene"].Text = "Ctrl+Alt+M";
            Assert.Equal("Two actions use the same hotkey.", StandIn.Answer(apply.PerformClick));
            editors["NextScene"].Text = "Ctrl+Alt+F9";
            apply.PerformClick();
            // Ctrl+Alt+F9 is refused on registration, so the whole set is released and none stay.
            Assert.StartsWith("Hotkey unavailable: Ctrl+Alt+F9.", status.Text);
            Assert.Equal(0, manager.RegisteredCount);
            editors["NextScene"].Text = "Ctrl+Alt+N";
            apply.PerformClick();
            // Unchecking hotkeysEnabled releases what was registered.
            enabled.Checked = false;
            Assert.Equal(0, manager.RegisteredCount);
            enabled.Checked = true;
            apply.PerformClick();

            // Scene 2 is still selected from New, so capture starts there.
            Capture("Scene 2");
            var wndProc = typeof(MainForm).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Calls the form's private WndProc by reflection with a message whose WParam is the
            // registered id, the way a pressed hotkey arrives.
            Action<int> press = index => { Message message = Message.Create(form.Handle, 0x0312, (IntPtr)(0x4C00 + index), IntPtr.Zero); wndProc.Invoke(form, new object[] { message }); };
            // The mute toggles change the check boxes at once, and the meter texts follow later.
            press(0);
            Assert.True(Strip("microphone").Muted.Checked);
            press(1);
            Assert.True(Strip("desktop").Muted.Checked);
            Assert.True(StandIn.WaitFor(() => Strip("desktop").Level.Text == "Muted" && Strip("microphone").Level.Text == "Muted"));
            // The same id pressed twice pauses and then resumes.
            press(2);
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.IsPaused));
            press(2);
            Assert.True(StandIn.WaitFor(() => Idle() && !Engine.IsPaused));
            // From Scene 2, id 3 wraps the scene back to Main, and id 4 then returns to Scene 2.
            press(3);
            Assert.True(StandIn.WaitFor(() => Idle() && CaptureState == "Active: Main"), Status);
            press(4);
            Assert.True(StandIn.WaitFor(() => Idle() && CaptureState == "Active: Scene 2"), Status);
        }

        [Fact]
        public void MinimizeHidesToTrayWhoseItemsShowStopAndExit()
        {
            Open();
            Source("Pixel Racer");
            Capture();
            // Tray items are used by position: show, stop, exit.
            ToolStripItemCollection items = StandIn.Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items;
            // Without a window manager X never iconifies the window, so the window is hidden as
            // minimizing to the tray hides it.
            form.Hide();
            items[0].PerformClick();
            Assert.True(StandIn.WaitFor(() => form.Visible && form.WindowState == FormWindowState.Normal), form.Visible + " " + form.WindowState);
            Button("recordButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.RecordingActive));
            items[1].PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && !Engine.RecordingActive));
            Button("recordButton").PerformClick();
            Assert.True(StandIn.WaitFor(() => Idle() && Engine.RecordingActive));
            // Exit asks while recording: No keeps the window and the recording, and Yes closes the
            // window and drops the engine.
            Assert.Equal("Exit and stop every active output?", StandIn.Answer(items[2].PerformClick, DialogResult.No));
            Assert.True(form.Visible && Engine.RecordingActive);
            StandIn.Answer(items[2].PerformClick, DialogResult.Yes);
            Assert.True(StandIn.WaitFor(() => form.IsDisposed || !form.Visible, 15000), Status);
            Assert.Null(Engine);
        }
    }
}
