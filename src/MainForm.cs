/*
 * Hosts the studio window where a user picks a scene and audio inputs, runs a local capture or
 * microphone-test session in an Engine, records and plays an eight-second local test, and
 * publishes to up to four RTMP destinations. Each blocking Engine call goes through
 * BeginNativeOperation, which runs it on a worker thread and sets operationBusy; Guard,
 * ReconcileControls and Tick refuse or defer other actions until the completion callback runs on
 * the UI thread. A 100 ms timer polls meters, stats and output state, sends debounced mixer
 * changes and drives the three-second launch countdown. Scenes, audio, destinations and hotkeys
 * round-trip through StreamProfile via ReadProfile and ApplyProfile.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrinoZo {
    /// <summary>
    /// Controls and session state are read and written on the UI thread; every work delegate handed
    /// to BeginNativeOperation uses only locals captured beforehand (engine, sizes, selections), so
    /// the worker never reads a control or a mutable field.
    /// </summary>
    public sealed class MainForm : Form {
        readonly Color bg = Color.FromArgb(15, 20, 28), card = Color.FromArgb(25, 33, 45);
        readonly Color text = Color.FromArgb(229, 235, 244), muted = Color.FromArgb(159, 174, 193), accent = Color.FromArgb(111, 228, 190);
        /// <summary>
        /// The current session, assigned only in a completion callback after native setup succeeds
        /// and cleared only after shutdown finishes; null means nothing is captured, and most
        /// actions test it before touching native code.
        /// </summary>
        Engine engine;
        ComboBox fps, encoder;
        NumericUpDown width, height, bitrate, portraitBitrate;
        CheckBox previewEnabled, micLimiter;
        TextBox obsPath;
        TextBox health, displayName;
        Label status, processStats, captureState, mode;
        Button captureButton, micTestButton, recordButton, liveButton, stopButton, playButton, saveButton;
        PreviewSurface preview;
        TabControl outputTabs;
        Panel viewport;
        TableLayoutPanel contentRoot;
        MixerStrip desktop, microphone;
        readonly List<PlatformFields> platforms = new List<PlatformFields>();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can read controls and fields
        /// without marshalling.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// lastCpu and lastStats hold the process CPU time and clock reading from the previous
        /// once-per-second stats pass, giving Tick the deltas for its CPU percentage.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        TimeSpan lastCpu;
        double lastStats;
        /// <summary>
        /// operationBusy is true while a worker runs native code; bindingAudio suppresses audio and
        /// preview event handlers while code sets controls; networkRequested stays true from a
        /// successful StartOutputs until a stop completes or Tick sees outputs gone; mixPending
        /// marks a volume or mute change not yet sent; the two review flags block recording and
        /// launch.
        /// </summary>
        bool operationBusy, closing, bindingAudio, audioOnly, testRecording, networkRequested, mixPending, audioNeedsReview, profileNeedsReview;
        /// <summary>
        /// The last audio selection the engine accepted, used as the rollback target when a new
        /// selection fails and kept in step after every successful mix send.
        /// </summary>
        AudioSelection appliedAudio;
        /// <summary>
        /// countdownPending covers the three-second cancel window, launchInProgress the phase from
        /// capture setup until outputs start or the launch is abandoned; startupCancelRequested
        /// lets a cancel issued during a native operation take effect after it ends.
        /// </summary>
        bool countdownPending, launchInProgress, startupCancelRequested;
        /// <summary>
        /// countdownDeadline ends the cancel window; captureWaitDeadline bounds how long the launch
        /// waits, 15 seconds, for the selected scene to report CaptureReady.
        /// </summary>
        DateTime countdownDeadline, captureWaitDeadline;
        /// <summary>
        /// recordingEnds is when Tick finishes the eight-second test; mixChanged is the time of the
        /// latest slider or mute change, used for the 150 ms debounce.
        /// </summary>
        DateTime recordingEnds, mixChanged;
        /// <summary>
        /// lastRecording is the path of the most recent test file for Play test; the two status
        /// strings are appended to the health panel until cleared.
        /// </summary>
        string lastRecording, lastTestStatus = "", lastNetworkStatus = "";
        NotifyIcon tray;

        readonly List<SceneDefinition> scenes = new List<SceneDefinition>();
        /// <summary>
        /// selectedSceneId is the scene shown in the editor, defaultSceneId the one saved as
        /// default and startup scene, and appliedSceneId the one the engine is showing, or null
        /// when nothing or only the microphone test runs.
        /// </summary>
        string selectedSceneId, defaultSceneId, appliedSceneId;
        /// <summary>
        /// Set while RefreshSceneChoices rewrites the scene controls, so sceneChoice's change
        /// handler and CommitSceneDraft ignore the intermediate states.
        /// </summary>
        bool bindingScenes;
        ComboBox sceneChoice, captureChoice, cameraChoice;
        TextBox sceneName;
        CheckBox cameraEnabled, captureCursor;
        Label sceneStatus;
        Button applySceneButton, pauseButton;
        /// <summary>
        /// Every non-label child of the scene tab's rows, enabled and disabled together by
        /// ReconcileControls.
        /// </summary>
        readonly List<Control> sceneEditControls = new List<Control>();
        /// <summary>
        /// One editor per HotkeyManager action name; ApplyProfile indexes it directly by each saved
        /// binding's action.
        /// </summary>
        readonly Dictionary<string, TextBox> hotkeyEditors = new Dictionary<string, TextBox>();
        CheckBox hotkeysEnabled;
        Label hotkeyStatus;
        readonly HotkeyManager hotkeyManager = new HotkeyManager();
        /// <summary>
        /// Copied from the constructor's loadProfile argument and passed to the hotkey manager on
        /// every apply.
        /// </summary>
        bool allowHotkeys;
        /// <summary>
        /// A mute state set by a hotkey while a native operation runs, applied by FlushQueuedMute
        /// when that operation completes; null means nothing queued.
        /// </summary>
        bool? queuedMicrophoneMute;
        bool? queuedDesktopMute;
        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

        // Marks a saved source that the last refresh did not list; never part of the saved name.
        const string UnverifiedSuffix = " (refresh to verify availability)";
        /// <summary>
        /// Combo box item pairing a stable Id with the text shown; ToString gives the visible
        /// label, and an empty Id means nothing selected.
        /// </summary>
        sealed class NamedChoice {
            public string Id, Name;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Builds the controls before anything else, because the tray, resize handler, profile load
        /// and ReconcileControls all use fields that BuildUi assigns. With loadProfile false no
        /// saved setup is read and allowHotkeys is false; autoGoLive has effect only when a profile
        /// was loaded.
        /// </summary>
        public MainForm(bool loadProfile = true, bool autoGoLive = false) {
            Text = "BrinoZo 0.3.0-beta / Creator studio";
            BackColor = bg; ForeColor = text; Font = new Font("Segoe UI", 9F);
            // If the executable's icon cannot be extracted the exception is swallowed and the tray
            // falls back to SystemIcons.Application.
            try {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch {
            }
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            // Unscaled screen pixels; Dpi mode scales this for the actual monitor.
            ClientSize = new Size(1180, 960); MinimumSize = new Size(600, 420);
            allowHotkeys = loadProfile;
            BuildUi();
            // The tray icon stays invisible until the window is minimized; RestoreWindow hides it
            // again.
            tray = new NotifyIcon { Text = "BrinoZo - idle", Icon = Icon ?? SystemIcons.Application };
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Show BrinoZo", null, delegate { RestoreWindow(); });
            trayMenu.Items.Add("Stop all outputs", null, delegate { Guard(StopOutputs); });
            trayMenu.Items.Add("Exit", null, delegate { Close(); });
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += delegate { RestoreWindow(); };
            // Minimizing hides the window into the tray. The preview is stopped first only when no
            // native operation runs; clearing previewEnabled keeps the checkbox in line with the
            // stopped surface.
            Resize += delegate {
                if (WindowState == FormWindowState.Minimized) {
                    if (!operationBusy && preview.IsRunning) { preview.Stop(); previewEnabled.Checked = false; }
                    tray.Visible = true; Hide();
                }
            };
            // A failed load sets profileNeedsReview, which BeginLaunchCountdown and
            // StartAllPreparedOutputs refuse until SaveCurrentProfile clears it; the form still
            // opens with its built-in defaults.
            if (loadProfile) {
                try {
                    ApplyProfile(ProfileStore.Load());
                    status.Text = ProfileStore.Exists ? "Saved setup loaded. Review your selected scene and destinations before starting." : "Welcome: choose a scene source in Scenes & sources, then configure destinations and test audio.";
                } catch { profileNeedsReview = true; status.Text = "Saved setup could not be read. Enter and save a fresh setup before streaming."; }
            }
            // Runs once the window has a handle, which the affinity call and hotkey registration
            // both need; the auto start is posted with BeginInvoke so it runs after Shown finishes
            // sizing the window.
            Shown += delegate {
                FitToWorkingArea();
                // Passes affinity value 0x11 for this window's handle to the Win32
                // SetWindowDisplayAffinity.
                SetWindowDisplayAffinity(Handle, 0x11);
                if (hotkeysEnabled.Checked) {
                    ApplyHotkeys();
                }
                if (autoGoLive && loadProfile) BeginInvoke(new Action(RequestSavedStart));
            };
            FormClosing += OnClosing;
            // Tick starts at once; ReconcileControls then sets every button from the initial or
            // loaded state.
            timer.Interval = 100; timer.Tick += Tick; timer.Start();
            ReconcileControls();
        }

        /// <summary>
        /// Order matters: the form is shown and restored before activation, and the tray icon is
        /// hidden only once the window is back.
        /// </summary>
        void RestoreWindow() {
            Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false;
        }

        /// <summary>
        /// Shrinks the window to the working area of the monitor it is on, then centers it there.
        /// Example: 1180x960 on a 1366x728 area becomes 1180x728 placed at left+93, top+0.
        /// </summary>
        void FitToWorkingArea() {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            Location = new Point(area.Left + Math.Max(0, (area.Width - Width) / 2),
                                 area.Top + Math.Max(0, (area.Height - Height) / 2));
            ResizeViewportContent();
        }

        /// <summary>
        /// contentRoot grows with the scrolling viewport but never drops below its 1180x960
        /// minimum, so a 900x700 viewport keeps the content at 1180x960 and shows scrollbars.
        /// </summary>
        void ResizeViewportContent() {
            if (viewport == null || contentRoot == null) { return; }
            contentRoot.Size = new Size(Math.Max(contentRoot.MinimumSize.Width, viewport.ClientSize.Width),
                Math.Max(contentRoot.MinimumSize.Height, viewport.ClientSize.Height));
        }

        Label TextLabel(string value, int size, Color color) {
            return new Label { Text = value, AutoSize = true, Font = new Font("Segoe UI", size),
                ForeColor = color, Margin = new Padding(0, 3, 8, 3) };
        }
        /// <summary>
        /// The owner-drawn list draws each item itself so disabled boxes show gray text and the
        /// highlighted item uses the system highlight color.
        /// </summary>
        ComboBox Choice(int size) {
            ComboBox combo = new ComboBox { Width = size, DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 17,
                ForeColor = Color.Black, BackColor = Color.White, Margin = new Padding(0, 3, 8, 3) };
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                e.DrawBackground();
                // Index -1 is the closed edit area, where the current Text is drawn instead of an
                // item.
                string itemText = e.Index >= 0 && e.Index < combo.Items.Count
                    ? combo.GetItemText(combo.Items[e.Index]) : combo.Text;
                Color itemColor = combo.Enabled ? ((e.State & DrawItemState.Selected) != 0
                    ? SystemColors.HighlightText : Color.Black) : SystemColors.GrayText;
                TextRenderer.DrawText(e.Graphics, itemText, combo.Font, e.Bounds, itemColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            return combo;
        }
        /// <summary>
        /// Every button click runs through Guard, so clicks are refused while a native operation
        /// runs, exceptions become a status message and dialog, and ReconcileControls runs
        /// afterwards.
        /// </summary>
        Button ButtonFor(string title, Action action, bool primary) {
            Button b = new Button { Text = title, AutoSize = true, Height = 34,
                Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? accent : Color.FromArgb(43, 55, 72),
                ForeColor = primary ? bg : text, Margin = new Padding(0, 4, 8, 4), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; b.Click += delegate { Guard(action); }; return b;
        }
        /// <summary>
        /// Callers pass a starting value inside min and max; NumericUpDown rejects a Value outside
        /// its range.
        /// </summary>
        NumericUpDown Number(int min, int max, int value, int step, int size) {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value, Increment = step,
                Width = size, Margin = new Padding(0, 3, 8, 3), ForeColor = Color.Black, BackColor = Color.White };
        }
        FlowLayoutPanel Flow() { return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty }; }
        TableLayoutPanel Card(int rows) {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                RowCount = rows, BackColor = card, Padding = new Padding(14), Margin = new Padding(0, 0, 10, 0) };
        }

        /// <summary>
        /// The root table has seven rows: header, studio, tabs, action buttons, the health text
        /// (the only row that stretches), status and process stats. It sits in a scrolling viewport
        /// with a fixed minimum size.
        /// </summary>
        void BuildUi() {
            viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            TableLayoutPanel root = new TableLayoutPanel { Location = Point.Empty, Size = new Size(1180, 960),
                MinimumSize = new Size(1180, 960), Padding = new Padding(20, 14, 20, 14), ColumnCount = 1, RowCount = 7 };
            contentRoot = root; viewport.Controls.Add(root); Controls.Add(viewport);
            viewport.Resize += delegate { ResizeViewportContent(); };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 312));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));

            Panel header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(new Label { Text = "BRINOZO", AutoSize = true, ForeColor = accent, Font = new Font("Segoe UI", 24, FontStyle.Bold), Location = new Point(0, 0) });
            header.Controls.Add(new Label { Text = "YOUR SCENES  /  WIDESCREEN + VERTICAL", AutoSize = true, ForeColor = muted, Location = new Point(224, 16) });
            mode = new Label { Text = "IDLE", Dock = DockStyle.Right, Width = 310, TextAlign = ContentAlignment.MiddleRight, ForeColor = accent, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            header.Controls.Add(mode); root.Controls.Add(header, 0, 0);

            TableLayoutPanel studio = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                RowCount = 1, Margin = Padding.Empty };
            studio.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));
            studio.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            BuildCapture(studio); BuildMixer(studio); root.Controls.Add(studio, 0, 1);

            outputTabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 6),
                Margin = new Padding(0, 10, 0, 0) };
            TabPage destinations = new TabPage("CHOOSE DESTINATIONS"){ BackColor = bg, Padding = new Padding(0, 8, 0, 0) };
            TabPage control = new TabPage("Engine & help"){ BackColor = card, Padding = new Padding(14) };
            outputTabs.TabPages.AddRange(new[] { destinations, control });
            TableLayoutPanel grid = DestinationGrid(destinations);
            // Columns follow the registration order; only YouTube starts selected, and TikTok is
            // the single portrait destination.
            AddPlatform(grid, 0, "YouTube", true, "rtmps://a.rtmps.youtube.com:443/live2", false);
            AddPlatform(grid, 1, "TikTok", false, "", true);
            AddPlatform(grid, 2, "Twitch", false, "rtmps://ingest.global-contribute.live-video.net/app", false);
            AddPlatform(grid, 3, "Kick", false, "", false);
            BuildSettings(control);
            // Scenes and hotkeys are appended as the third and fourth tabs, so index 2 opens
            // Scenes & sources at start; the selection must follow both calls.
            BuildScenes();
            BuildHotkeys();
            outputTabs.SelectedIndex = 2;
            root.Controls.Add(outputTabs, 0, 2);

            // The action buttons assigned here are dereferenced by ReconcileControls, which
            // therefore cannot run before BuildUi completes.
            FlowLayoutPanel actions = Flow(); actions.Padding = new Padding(0, 6, 0, 0);
            captureButton = ButtonFor("Capture selected", StartCapture, false);
            recordButton = ButtonFor("Record 8s test", RecordTest, false);
            playButton = ButtonFor("Play test", PlayTest, false);
            saveButton = ButtonFor("Save setup", SaveCurrentProfile, false);
            liveButton = ButtonFor("Start selected", StartLive, true);
            stopButton = ButtonFor("Stop all outputs", StopOutputs, false);
            actions.Controls.AddRange(new Control[] { liveButton, stopButton, captureButton, recordButton, playButton, saveButton });
            root.Controls.Add(actions, 0, 3);

            // Rewritten each second by Tick with engine stats, audio status and the last network
            // and test results.
            health = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, WordWrap = false, BackColor = bg, ForeColor = muted,
                Font = new Font("Consolas", 9F), BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 8, 0, 4), Text = "OUTPUT HEALTH\r\nNothing is being captured, recorded or broadcast." };
            root.Controls.Add(health, 0, 4);
            status = new Label { Text = "Test microphone starts Windows default locally; then choose your exact input and check its meter.", Dock = DockStyle.Fill,
                ForeColor = text, AutoEllipsis = true };
            processStats = new Label { Text = "Selected scene | 720p30 + vertical TikTok | Preview off | Saved keys encrypted for your Windows account", Dock = DockStyle.Fill, ForeColor = muted, AutoEllipsis = true };
            root.Controls.Add(status, 0, 5); root.Controls.Add(processStats, 0, 6);
        }

        /// <summary>
        /// Builds the preview card: preview toggle, the render surface, output size and frame rate,
        /// encoder and the two bitrates. displayName stays hidden but is still sent as the
        /// on-stream title and must be non-blank to launch.
        /// </summary>
        void BuildCapture(TableLayoutPanel studio) {
            TableLayoutPanel captureCard = Card(6);
            captureCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            captureCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            captureCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            captureCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            captureCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            captureCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            FlowLayoutPanel row = Flow();
            row.Controls.Add(TextLabel("PROGRAM PREVIEW", 10, text));
            captureState = TextLabel("Not capturing", 9, muted); row.Controls.Add(captureState);
            previewEnabled = new CheckBox { Text = "Preview", AutoSize = true, ForeColor = muted, Margin = new Padding(20, 3, 0, 0) };
            // Skipped while bindingAudio is set, so code that clears the checkbox after stopping
            // the preview does not re-enter TogglePreview.
            previewEnabled.CheckedChanged += delegate { if (!bindingAudio) Guard(TogglePreview); };
            row.Controls.Add(previewEnabled);
            captureCard.Controls.Add(row, 0, 0);
            preview = new PreviewSurface { Dock = DockStyle.Fill, BackColor = Color.FromArgb(9, 14, 21), Margin = new Padding(0, 4, 0, 8) };
            captureCard.Controls.Add(preview, 0, 1);
            FlowLayoutPanel names = Flow(); displayName = new TextBox { Text = "YOUR CHANNEL", MaxLength = 32, Visible = false }; names.Controls.Add(displayName);
            names.Controls.Add(TextLabel("Choose a scene below: window, display, optional camera or photo.", 9, accent));
            captureCard.Controls.Add(names, 0, 2);
            FlowLayoutPanel video = Flow(); video.Controls.Add(TextLabel("App output", 9, muted));
            // Width and height step by 2 because ConfigureNewSession rejects odd sizes; both
            // accept up to 3840.
            width = Number(320, 3840, 1280, 2, 72); height = Number(180, 3840, 720, 2, 72);
            // Only 30 and 60 are offered; int.Parse(fps.Text) relies on the text being one of
            // these.
            fps = Choice(57); fps.Items.AddRange(new object[] { "30", "60" }); fps.SelectedIndex = 0;
            video.Controls.AddRange(new Control[] { width, TextLabel("x", 9, muted), height, TextLabel("at", 9, muted), fps, TextLabel("fps", 9, muted) });
            captureCard.Controls.Add(video, 0, 3);
            // The encoder list starts with two ids and is replaced by the engine's own list once a
            // session starts.
            FlowLayoutPanel speed = Flow(); encoder = Choice(210);
            encoder.DropDownWidth = 300;
            encoder.Items.Add(new EncoderOption { Id = "jim_nvenc" });
            encoder.Items.Add(new EncoderOption { Id = "obs_x264" });
            encoder.SelectedIndex = 0;
            // Wide bitrate feeds the shared landscape encoder and test recording; the portrait
            // bitrate is used only by StartOutputs for TikTok.
            bitrate = Number(500, 20000, 4500, 500, 66); portraitBitrate = Number(500, 20000, 3500, 500, 66);
            speed.Controls.AddRange(new Control[] { encoder, TextLabel("Wide", 8, muted), bitrate, TextLabel("TikTok", 8, muted), portraitBitrate, TextLabel("Kbps", 8, muted) });
            captureCard.Controls.Add(speed, 0, 4);
            captureCard.Controls.Add(TextLabel("Widescreen to YouTube / Twitch / Kick. Separate 720 x 1280 TikTok view.", 8, muted), 0, 5);
            studio.Controls.Add(captureCard, 0, 0);
        }

        /// <summary>
        /// The mixer card holds the limiter toggle, microphone and desktop strips and the local
        /// test button. The values set here run their change handlers, but nothing reaches native
        /// code because no engine exists yet.
        /// </summary>
        void BuildMixer(TableLayoutPanel studio) {
            TableLayoutPanel mixer = Card(4); mixer.Margin = Padding.Empty;
            mixer.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); mixer.RowStyles.Add(new RowStyle(SizeType.Absolute, 101)); mixer.RowStyles.Add(new RowStyle(SizeType.Absolute, 101));
            mixer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel head = Flow(); head.Controls.Add(TextLabel("AUDIO MIXER", 10, text));
            micLimiter = new CheckBox { Text = "Mic peak limiter (-1 dB)", AutoSize = true, Margin = new Padding(16, 3, 0, 0), ForeColor = muted };
            // Limiter changes go through the full ApplyAudioSelection path with rollback, not the
            // debounced mix.
            micLimiter.CheckedChanged += delegate { if (!bindingAudio) ApplyAudioSelection(); }; head.Controls.Add(micLimiter);
            mixer.Controls.Add(head, 0, 0);
            microphone = AddMixer(mixer, 1, "Microphone", true);
            desktop = AddMixer(mixer, 2, "Desktop / game", true);
            desktop.Volume.Value = 65; micLimiter.Checked = true;
            FlowLayoutPanel test = Flow(); micTestButton = ButtonFor("Test microphone", TestMicrophone, false); test.Controls.Add(micTestButton);
            test.Controls.Add(new Label { Text = "Pause silences program audio.\r\nLocal mic test never broadcasts.", ForeColor = muted, AutoSize = true, Margin = new Padding(2, 5, 0, 0), Font = new Font("Segoe UI", 8F) });
            mixer.Controls.Add(test, 0, 3);
            studio.Controls.Add(mixer, 1, 0);
        }

        /// <summary>
        /// Builds one strip: enable checkbox with status text, device list, meter, volume slider
        /// and mute toggle. Enable and device changes start a native ApplyAudioSelection, while
        /// volume and mute only mark the mix pending for Tick to send after 150 ms.
        /// </summary>
        MixerStrip AddMixer(TableLayoutPanel host, int row, string title, bool enabled) {
            MixerStrip strip = new MixerStrip();
            TableLayoutPanel box = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0, 0, 0, 5) };
            box.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); box.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            box.RowStyles.Add(new RowStyle(SizeType.Absolute, 15)); box.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            FlowLayoutPanel head = Flow();
            strip.Enabled = new CheckBox { Text = title, Checked = enabled, AutoSize = true, ForeColor = text, Margin = new Padding(0, 1, 10, 0) };
            strip.Level = TextLabel("Not started", 8, muted);
            head.Controls.AddRange(new Control[] { strip.Enabled, strip.Level });
            box.Controls.Add(head, 0, 0);
            strip.Device = Choice(450); strip.Device.Dock = DockStyle.Fill;
            // A single placeholder entry until PopulateDevices replaces it with the engine's list
            // after a session starts.
            strip.Device.Items.Add(new AudioDeviceOption { Id = "default", Name = "Windows default (choose device after starting)" });
            strip.Device.SelectedIndex = 0;
            box.Controls.Add(strip.Device, 0, 1);
            strip.Meter = new LevelMeter { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 3) };
            box.Controls.Add(strip.Meter, 0, 2);
            FlowLayoutPanel volumeRow = Flow();
            strip.Volume = new TrackBar { Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None, AutoSize = false,
                Height = 26, Width = 275, Margin = Padding.Empty, BackColor = card };
            strip.Percent = TextLabel("100%", 8, muted); strip.Percent.Width = 44; strip.Percent.AutoSize = false;
            strip.Muted = new CheckBox { Text = "Mute", Appearance = Appearance.Button, AutoSize = true, FlatStyle = FlatStyle.Flat,
                ForeColor = text, BackColor = card, Margin = new Padding(4, 0, 0, 0) };
            strip.Muted.FlatAppearance.BorderColor = Color.FromArgb(77, 91, 109);
            volumeRow.Controls.AddRange(new Control[] { strip.Volume, strip.Percent, strip.Muted });
            box.Controls.Add(volumeRow, 0, 3);
            strip.Enabled.CheckedChanged += delegate { if (!bindingAudio) ApplyAudioSelection(); };
            strip.Device.SelectedIndexChanged += delegate { if (!bindingAudio) ApplyAudioSelection(); };
            // The percent label updates immediately; the engine sees the new volume only when Tick
            // flushes the pending mix.
            strip.Volume.ValueChanged += delegate { strip.Percent.Text = strip.Volume.Value + "%"; MarkMixChanged(); };
            // A muted strip's button turns red so the state is visible without reading the text.
            strip.Muted.CheckedChanged += delegate {
                strip.Muted.BackColor = strip.Muted.Checked ? Color.FromArgb(116, 55, 62) : card; MarkMixChanged();
            };
            host.Controls.Add(box, 0, row);
            return strip;
        }

        /// <summary>
        /// Engine tab: the OBS folder path, read when a session or camera probe starts, and a fixed
        /// read-only help text.
        /// </summary>
        void BuildSettings(TabPage page) {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p.Controls.Add(TextLabel("OBS engine folder", 9, muted), 0, 0);
            obsPath = new TextBox { Text = Engine.DefaultObsPath, Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.White }; p.Controls.Add(obsPath, 1, 0);
            TextBox control = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = card, ForeColor = text, BorderStyle = BorderStyle.None,
                Text = "ONE-CLICK LAUNCH: Select one to four destinations and enter their server/key. For selected YouTube, confirm Auto-start on the intended broadcast; for selected Kick, confirm its title/category. Save setup. The desktop launcher loads your encrypted setup, checks the selected scene and starts after a three-second cancel window. Missing keys or capture readiness block launch.\r\n\r\nSCENES: Choose a window, display or optional camera explicitly in Scenes & sources. Edit separate widescreen and portrait layouts with local photo backgrounds. A missing source never falls back to another window/display. Landscape platforms share a video encoder; selected TikTok adds its own portrait encoder.\r\n\r\nMICROPHONE: Test microphone starts a local mic-only session. Select the right device and watch its meter. Signal activity is not proof of sound quality. Optional limiter controls peaks at -1 dB.\r\n\r\nLOCAL CHECK: Capture selected, Record 8s test, then Play test with headphones. Check voice, game sound and sync. Playback is blocked while outputs are active.\r\n\r\nACCOUNT SETUP: TikTok requires authorized direct RTMP access. YouTube needs the correct broadcast/key and Auto-start settings. Saved acknowledgements are setup records, not proof a platform is live. Confirm each platform dashboard.\r\n\r\nSaved keys and ingest URLs are encrypted for your Windows account. Never share the profile or publishing keys. BETA REQUIREMENTS: Windows x64, installed OBS Studio 30.1.2 (30.x supported ABI), and NVIDIA NVENC H.264 or explicitly selected CPU x264 (higher CPU load). Other OBS major versions are unsupported. No OBS binary is bundled. Existing Windows/game/OBS settings remain unchanged. Native cleanup can wait on network or drivers; controls remain locked while it finishes." };
            root.Controls.Add(p, 0, 0); root.Controls.Add(control, 0, 1); page.Controls.Add(root);
        }

        /// <summary>
        /// Four equal 25% columns, one per destination card.
        /// </summary>
        TableLayoutPanel DestinationGrid(TabPage tab) {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 4, RowCount = 1 };
            for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            tab.Controls.Add(grid);
            return grid;
        }

        /// <summary>
        /// Only YouTube and Kick get a ReadyAck checkbox; for the others it stays null, and every
        /// reader either tests for null or reads it only for those two names.
        /// </summary>
        PlatformFields AddPlatform(TableLayoutPanel grid, int column, string name, bool enabled, string server, bool isTikTok) {
            PlatformFields p = new PlatformFields { Name = name };
            TableLayoutPanel card = Card(4); card.Padding = new Padding(10, 8, 10, 8);
            // The last column gets no right margin so the four cards end flush with the grid.
            card.Margin = column < 3 ? new Padding(0, 0, 8, 0) : Padding.Empty;
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 31)); card.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel head = Flow();
            p.Enabled = new CheckBox { Text = name, Checked = enabled, AutoSize = true, ForeColor = text,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold), Margin = new Padding(0, 1, 8, 0) };
            head.Controls.Add(p.Enabled); head.Controls.Add(TextLabel(isTikTok ? "VERTICAL" : "WIDE", 8, muted));
            card.Controls.Add(head, 0, 0);
            p.Server = new TextBox { Text = server, Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.White };
            p.Key = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.White };
            card.Controls.Add(LabeledField("Server", p.Server), 0, 1); card.Controls.Add(LabeledField("Key", p.Key), 0, 2);
            p.Hint = new Label { Dock = DockStyle.Fill, ForeColor = muted, Font = new Font("Segoe UI", 8F) };
            if (name == "YouTube" || name == "Kick") {
                TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty };
                bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
                bottom.Controls.Add(p.Hint, 0, 0);
                p.ReadyAck = new CheckBox { Text = name == "YouTube" ? "Broadcast Auto-start is set" : "Title and category are set", AutoSize = true, Font = new Font("Segoe UI", 8F), ForeColor = text, Margin = Padding.Empty };
                bottom.Controls.Add(p.ReadyAck, 0, 1); card.Controls.Add(bottom, 0, 3);
            } else { card.Controls.Add(p.Hint, 0, 3); }
            // The list order equals the column order, which is the order ReadDestinations
            // validates and ReadProfile saves.
            p.Enabled.CheckedChanged += delegate { UpdatePlatform(p); }; platforms.Add(p);
            grid.Controls.Add(card, column, 0); UpdatePlatform(p); return p;
        }

        Control LabeledField(string label, TextBox field) {
            TableLayoutPanel wrapper = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 47)); wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wrapper.Controls.Add(TextLabel(label, 8, muted), 0, 0); wrapper.Controls.Add(field, 1, 0); return wrapper;
        }
        /// <summary>
        /// Returns if the server box is not yet assigned. Server, key and acknowledgement are
        /// editable only when the card is selected and no operation, countdown, launch or network
        /// request is active; the hint text follows the selected state and TikTok.
        /// </summary>
        void UpdatePlatform(PlatformFields p) {
            if (p.Server == null) { return; }
            bool enabled = !operationBusy && !networkRequested && !countdownPending && !launchInProgress;
            p.Server.Enabled = p.Key.Enabled = enabled && p.Enabled.Checked;
            if (p.ReadyAck != null) { p.ReadyAck.Enabled = enabled && p.Enabled.Checked; }
            p.Hint.Text = !p.Enabled.Checked
                ? "Not selected. Saved details stay encrypted; no connection is attempted."
                : p.Name == "TikTok"
                ? "Approved direct RTMP server/key required. LIVE Studio access alone is insufficient."
                : "Selected. Enter your dashboard's server/key, then save setup. Sending is not proof of public live status.";
        }

        /// <summary>
        /// Clamps the requested index, so 9 with four tabs selects the last tab and -1 selects the
        /// first.
        /// </summary>
        public void SelectOutputTab(int index) { outputTabs.SelectedIndex = Math.Max(0, Math.Min(outputTabs.TabCount - 1, index)); }
        /// <summary>
        /// Draws the whole window into a bitmap, paints every visible combo box's current text over
        /// it with DrawSelectedLabels, then writes the image to path.
        /// </summary>
        public void RenderIdleInterface(string path) {
            using (Bitmap bitmap = new Bitmap(Width, Height)) {
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                using (Graphics graphics = Graphics.FromImage(bitmap)) { DrawSelectedLabels(this, graphics); }
                bitmap.Save(path);
            }
        }
        /// <summary>
        /// Recursively visits visible controls and repaints each combo box's text onto the captured
        /// image. Screen coordinates become image coordinates by subtracting the form's Left and
        /// Top; example: a combo at screen (500, 300) in a form at (100, 50) gets bounds starting
        /// at (401, 251).
        /// </summary>
        void DrawSelectedLabels(Control parent, Graphics graphics) {
            foreach (Control control in parent.Controls) {
                if (!control.Visible) { continue; }
                ComboBox combo = control as ComboBox;
                if (combo != null) {
                    Point origin = combo.PointToScreen(Point.Empty);
                    // The width leaves out one scrollbar width for the drop-down arrow plus a
                    // border, and is kept at least 1 pixel.
                    Rectangle bounds = new Rectangle(origin.X - Left + 1, origin.Y - Top + 1,
                        Math.Max(1, combo.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2),
                        Math.Max(1, combo.ClientSize.Height - 2));
                    Rectangle outputViewport = new Rectangle(viewport.PointToScreen(Point.Empty).X - Left,
                        viewport.PointToScreen(Point.Empty).Y - Top,
                        viewport.ClientSize.Width, viewport.ClientSize.Height);
                    // Clipping to the scroll viewport keeps combos scrolled out of view from
                    // painting over other parts of the image.
                    Rectangle clip = Rectangle.Intersect(bounds, outputViewport);
                    if (clip.Width > 0 && clip.Height > 0) {
                        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                        graphics.SetClip(clip);
                        using (SolidBrush backing = new SolidBrush(combo.BackColor)) {
                            graphics.FillRectangle(backing, bounds);
                        }
                        using (SolidBrush textBrush = new SolidBrush(combo.Enabled ? Color.Black : SystemColors.GrayText))
                        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Near,
                            LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap,
                            Trimming = StringTrimming.EllipsisCharacter }) {
                            graphics.DrawString(combo.Text, combo.Font, textBrush,
                                new RectangleF(bounds.X + 2, bounds.Y, bounds.Width - 2, bounds.Height), format);
                        }
                        graphics.Restore(state);
                    }
                }
                // Recursion covers combos nested inside panels and tables; hidden parents are
                // skipped with all their children.
                DrawSelectedLabels(control, graphics);
            }
        }
        /// <summary>
        /// Summarizes the current control values as text; it reads no profile and starts nothing.
        /// </summary>
        public string DescribeUi() {
            return "BrinoZo Creator Studio\r\nCapture: Window / display / optional camera; unselected by default\r\n" +
                   "Wide output: " + width.Value + "x" + height.Value + " @ " + fps.Text + "\r\nTikTok: separate720x1280\r\n" +
                   "Encoder: " + encoder.Text + "\r\nMic: " + microphone.Device.Text + "\r\nDesktop: " + desktop.Device.Text +
                   "\r\nTab: " + outputTabs.SelectedTab.Text + "\r\nPreview: " + previewEnabled.Checked + "\r\nNo profile loads and no capture starts from rendering the UI.";
        }

        /// <summary>
        /// Central entry for user actions. While a native operation runs, a Stop during a launch
        /// cancels the start (delegates to the same method and target compare equal) and anything
        /// else only sets a status message; otherwise the action runs, any exception is shown
        /// through SafeError, and controls are reconciled.
        /// </summary>
        void Guard(Action action) {
            if (operationBusy) {
                if (launchInProgress && action == (Action)StopOutputs) { CancelStartup(); return; }
                status.Text = "Waiting for the native operation to finish."; return;
            }
            try { action(); }
            catch (Exception ex) { status.Text = "Action failed. " + ex.GetType().Name; MessageBox.Show(this, SafeError(ex), "BrinoZo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { ReconcileControls(); }
        }
        string SafeError(Exception ex) {
            string message = ex.Message ?? "Operation failed.";
            foreach (PlatformFields p in platforms) {
                foreach (string value in new[] { p.Server.Text, p.Key.Text }) {
                    if (!string.IsNullOrEmpty(value)) { message = message.Replace(value, "[redacted]"); }
                }
            }
            if (message.IndexOf("rtmp", StringComparison.OrdinalIgnoreCase) >= 0 && message.Contains("://")) {
                return "Publishing failed. Check server, key and account access in your platform.";
            }
            return message;
        }
        /// <summary>
        /// Returns silently when busy or closing, so the caller's callbacks never run. Otherwise
        /// sets operationBusy, runs work on a background STA thread, and posts back to the UI
        /// thread: completed on success, failed on failure, then any queued hotkey mute, then
        /// ReconcileControls and an error dialog if anything failed.
        /// </summary>
        void BeginNativeOperation(string description, Action work, Action completed, Action failed = null) {
            if (operationBusy || closing) { return; }
            operationBusy = true; status.Text = description + " Waiting for native completion.";
            mode.Text = "WORKING / PLEASE WAIT"; ReconcileControls();
            Thread worker = new Thread(delegate() {
                Exception failure = null;
                try { work(); } catch (Exception ex) { failure = ex; }
                // If the form is gone by the time work returns, nothing is posted and no callback
                // runs.
                if (IsDisposed || !IsHandleCreated) { return; }
                try { BeginInvoke((Action)delegate() {
                    if (closing) { return; }
                    // Cleared before completed runs, so a completion callback can start the next
                    // native operation, as StopCapture's exit path does by calling Close.
                    operationBusy = false;
                    Exception uiFailure = failure;
                    // A failure callback runs only when work failed; an exception thrown by either
                    // callback is reported the same way as a work failure.
                    try { if (failure == null) { completed(); } else if (failed != null) { failed(); } }
                    catch (Exception ex) { uiFailure = ex; }
                    // Hotkey mutes pressed during the operation are applied here, after the
                    // operation's own state changes; if sending them fails, audio is flagged for
                    // review.
                    try { FlushQueuedMute(); }
                    catch (Exception ex) { uiFailure = ex; audioNeedsReview = true; status.Text = "Queued mute could not be confirmed. Stop outputs and review audio."; }
                    ReconcileControls();
                    if (uiFailure != null) {
                        status.Text = "Native operation failed. " + uiFailure.GetType().Name;
                        MessageBox.Show(this, SafeError(uiFailure), "BrinoZo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }); } catch (InvalidOperationException) { }
            });
            worker.IsBackground = true; worker.Name = "BrinoZo native operation";
            worker.SetApartmentState(ApartmentState.STA);
            // If the thread cannot start, the busy flag is reset before rethrowing so Guard can
            // report the error and the UI is not left locked.
            try { worker.Start(); } catch { operationBusy = false; throw; }
        }
        /// <summary>
        /// Stops network outputs, then the test recording, on the given engine; called from worker
        /// threads and fail-closed paths.
        /// </summary>
        static void StopAllNativeOutputs(Engine target) { target.StopOutputs(); target.StopTestRecording(); }

        /// <summary>
        /// After disposing, blocks the worker thread, polling every 250 ms, until
        /// Engine.CanInitialize is true, so operationBusy stays set and no new session can start
        /// until native cleanup has released the engine; there is no time limit.
        /// </summary>
        static void ShutdownNativeEngine(Engine target) {
            StopAllNativeOutputs(target); target.Dispose();
            while (!Engine.CanInitialize) { Thread.Sleep(250); }
        }

        /// <summary>
        /// Empty string when nothing is selected, which CheckEncoder also rejects.
        /// </summary>
        string SelectedEncoderId() {
            EncoderOption selected = encoder.SelectedItem as EncoderOption;
            return selected == null ? "" : selected.Id;
        }
        /// <summary>
        /// Selects the entry with a matching id; otherwise appends one with the given availability
        /// and selects it. ApplyProfile passes true, while a new session passes false, so a
        /// preferred encoder the engine did not list stays visible but fails CheckEncoder.
        /// </summary>
        void SelectEncoderId(string id, bool available) {
            for (int i = 0; i < encoder.Items.Count; i++) {
                if (((EncoderOption)encoder.Items[i]).Id == id) { encoder.SelectedIndex = i; return; }
            }
            encoder.SelectedIndex = encoder.Items.Add(new EncoderOption { Id = id, Available = available });
        }
        /// <summary>
        /// Falls back to "default" when the list has no selected device entry.
        /// </summary>
        string DeviceId(MixerStrip strip) {
            AudioDeviceOption selected = strip.Device.SelectedItem as AudioDeviceOption;
            return selected == null ? "default" : selected.Id;
        }
        /// <summary>
        /// Slider values 0 to 100 become volumes 0 to 1, so 65 becomes 0.65.
        /// </summary>
        AudioSelection ReadAudioSelection() {
            return new AudioSelection {
                DesktopId = DeviceId(desktop), MicId = DeviceId(microphone),
                DesktopEnabled = desktop.Enabled.Checked, MicEnabled = microphone.Enabled.Checked,
                DesktopMuted = desktop.Muted.Checked, MicMuted = microphone.Muted.Checked,
                DesktopVolume = desktop.Volume.Value / 100F,
                MicVolume = microphone.Volume.Value / 100F, Limiter = micLimiter.Checked
            };
        }
        /// <summary>
        /// Sends the mix before the inputs and then the limiter. In a microphone-only session the
        /// desktop input is turned off whatever the selection says.
        /// </summary>
        static void ApplyEngineAudio(Engine target, AudioSelection selection, bool microphoneOnly) {
            target.SetAudioMix(selection.DesktopVolume, selection.MicVolume, selection.DesktopMuted, selection.MicMuted);
            target.SetAudio(!microphoneOnly && selection.DesktopEnabled, selection.MicEnabled,
                selection.DesktopId, selection.MicId);
            target.SetMicrophoneLimiter(selection.Limiter);
        }
        /// <summary>
        /// Last-resort audio state: zeroed and muted mix, both inputs disabled on default ids, then
        /// outputs and test recording stopped. Each audio call has its own try so one failure does
        /// not skip the rest.
        /// </summary>
        static void FailClosedAudio(Engine target) {
            try { target.SetAudioMix(0F, 0F, true, true); } catch { }
            try { target.SetAudio(false, false, "default", "default"); } catch { }
            StopAllNativeOutputs(target);
        }
        /// <summary>
        /// UI-thread failure path after ApplyAudioSelection or the microphone-to-scene upgrade.
        /// Controls return to the last applied selection; if the native rollback also failed, they
        /// show the fail-closed state instead, network and test flags are cleared, and
        /// audioNeedsReview blocks recording and launch.
        /// </summary>
        void AudioUpdateFailed(AudioSelection previous, bool rollbackFailed) {
            RestoreAudioUi(previous); audioNeedsReview = rollbackFailed; mixPending = false;
            if (rollbackFailed) {
                bindingAudio = true;
                try {
                    desktop.Enabled.Checked = microphone.Enabled.Checked = false;
                    desktop.Muted.Checked = microphone.Muted.Checked = true;
                    desktop.Volume.Value = microphone.Volume.Value = 0;
                } finally { bindingAudio = false; }
                networkRequested = testRecording = false;
                lastTestStatus = "AUDIO STATE UNRESOLVED. Emergency mute/disable and output stop attempted. Stop capture, restart and verify audio; recording/publishing is blocked.";
            }
        }
        /// <summary>
        /// A null selection, meaning none was ever applied, leaves the controls as they are.
        /// bindingAudio keeps these assignments from triggering ApplyAudioSelection or marking the
        /// mix pending; volumes round back to slider units, 0.65 to 65.
        /// </summary>
        void RestoreAudioUi(AudioSelection selection) {
            if (selection == null) { return; }
            bindingAudio = true;
            try {
                SelectDevice(desktop, selection.DesktopId);
                SelectDevice(microphone, selection.MicId);
                desktop.Enabled.Checked = selection.DesktopEnabled;
                microphone.Enabled.Checked = selection.MicEnabled;
                desktop.Muted.Checked = selection.DesktopMuted;
                microphone.Muted.Checked = selection.MicMuted;
                desktop.Volume.Value = (int)Math.Round(selection.DesktopVolume * 100F);
                microphone.Volume.Value = (int)Math.Round(selection.MicVolume * 100F);
                micLimiter.Checked = selection.Limiter;
            } finally { bindingAudio = false; }
        }
        /// <summary>
        /// An id missing from the list is added as an unavailable entry and selected, so a saved
        /// device is never replaced by a different one.
        /// </summary>
        void SelectDevice(MixerStrip strip, string id) {
            for (int i = 0; i < strip.Device.Items.Count; i++) {
                if (((AudioDeviceOption)strip.Device.Items[i]).Id == id) { strip.Device.SelectedIndex = i; return; }
            }
            strip.Device.SelectedIndex = strip.Device.Items.Add(new AudioDeviceOption { Id = id, Name = "Previously selected device (currently unavailable)" });
        }

        /// <summary>
        /// Validates and snapshots every control value on the UI thread before the worker starts. A
        /// scene session reads and checks the selected scene; a microphone-only session skips it,
        /// shows a test pattern and forces the microphone on. The new Engine becomes current only
        /// if setup succeeds.
        /// </summary>
        void ConfigureNewSession(bool microphoneOnly) {
            // Refuses while a previous engine's native cleanup has not finished.
            if (!Engine.CanInitialize) { throw new InvalidOperationException("Previous native cleanup is still running."); }
            // Example: 1281x720 is rejected here, before any native work begins.
            if ((int)width.Value % 2 != 0 || (int)height.Value % 2 != 0) { throw new InvalidOperationException("Use even output width and height."); }
            int w = (int)width.Value, h = (int)height.Value, rate = int.Parse(fps.Text);
            string installation = obsPath.Text.Trim(), title = displayName.Text.Trim(), preferredEncoder = SelectedEncoderId();
            SceneDefinition scene = microphoneOnly ? null : ReadSceneForCapture();
            AudioSelection selection = ReadAudioSelection(); if (microphoneOnly) { selection.MicEnabled = true; }
            Engine candidate = new Engine();
            BeginNativeOperation(microphoneOnly ? "Starting local microphone test." : "Starting selected scene and audio.", delegate() {
                try {
                    // On any setup failure the candidate is disposed and the worker waits for
                    // CanInitialize before rethrowing, so the next attempt can initialize.
                    candidate.Initialize(installation, w, h, rate);
                    candidate.SetGamingLayout(title, true);
                    if (microphoneOnly) { candidate.SetTestPattern(); }
                    else { ApplyEngineScene(candidate, scene, title, w, h); }
                    ApplyEngineAudio(candidate, selection, microphoneOnly);
                } catch { candidate.Dispose(); while (!Engine.CanInitialize) { Thread.Sleep(250); } throw; }
            }, delegate() {
                // Runs only after native setup succeeded: the candidate becomes the session and
                // the applied scene and audio are recorded.
                engine = candidate; appliedSceneId = scene == null ? null : scene.Id; audioOnly = microphoneOnly; appliedAudio = selection; audioNeedsReview = false; mixPending = false;
                PopulateDevices();
                // The encoder list is rebuilt from the engine's ids and the previous choice
                // reselected, or added as unavailable if the engine did not list it.
                encoder.Items.Clear();
                foreach (string id in engine.EncoderIds) { encoder.Items.Add(new EncoderOption { Id = id }); }
                SelectEncoderId(preferredEncoder, false);
                // bindingAudio is set around the change so checking the box does not start a
                // second native audio update.
                if (microphoneOnly) { bindingAudio = true; microphone.Enabled.Checked = true; bindingAudio = false; }
                // The preview starts only if it was requested and the window is visible.
                if (previewEnabled.Checked && Visible) { preview.Start(w, h); }
                status.Text = microphoneOnly ? "Local mic test: speak and watch the meter. No recording, game capture or upload." : "Selected scene and audio are local. Review both layouts before publishing.";
                // During a launch the 15-second wait for scene readiness restarts from now, so
                // native setup time does not use it up.
                if (launchInProgress) { captureWaitDeadline = DateTime.UtcNow.AddSeconds(15); }
            }, delegate() { launchInProgress = countdownPending = false; });
        }

        /// <summary>
        /// bindingAudio keeps the rebuilt lists from firing ApplyAudioSelection while selections
        /// change.
        /// </summary>
        void PopulateDevices() {
            bindingAudio = true;
            try {
                PopulateDeviceList(desktop, engine.GetAudioDevices(false));
                PopulateDeviceList(microphone, engine.GetAudioDevices(true));
            } finally { bindingAudio = false; }
        }
        /// <summary>
        /// Rebuilds one device list while keeping the previous selection by id.
        /// </summary>
        void PopulateDeviceList(MixerStrip strip, IEnumerable<AudioDeviceOption> options) {
            string previous = DeviceId(strip);
            strip.Device.Items.Clear();
            int selected = -1;
            foreach (AudioDeviceOption option in options) {
                int index = strip.Device.Items.Add(option);
                if (option.Id == previous) { selected = index; }
            }
            // A previously chosen non-default device missing from the new list is kept as an
            // unavailable entry rather than silently switched.
            if (selected < 0 && previous != "default") {
                selected = strip.Device.Items.Add(new AudioDeviceOption { Id = previous, Name = "Previously selected device (currently unavailable)" });
            }
            // An empty device list gets a single "default" placeholder, so a selected entry always
            // exists.
            if (strip.Device.Items.Count == 0) {
                strip.Device.Items.Add(new AudioDeviceOption { Id = "default", Name = "No enabled Windows audio device detected" });
            }
            // Falls back to the first entry; for example, a previous "default" not in the engine's
            // list selects whatever the engine listed first.
            strip.Device.SelectedIndex = selected >= 0 ? selected : 0;
        }

        /// <summary>
        /// Three paths: with no engine, a new scene session starts; with a microphone test running,
        /// that session is upgraded in place to the selected scene; with a scene session running,
        /// the button reads Stop capture and stops it.
        /// </summary>
        void StartCapture() {
            if (engine == null) { ConfigureNewSession(false); return; }
            if (audioOnly) {
                // For the upgrade, the worker applies the full audio selection and the scene; on
                // failure it restores the test pattern and previous audio, or fails closed if that
                // also throws.
                Engine target = engine; bool rollbackFailed = false;
                AudioSelection selection = ReadAudioSelection(); AudioSelection previous = appliedAudio;
                SceneDefinition scene = ReadSceneForCapture(); string title = displayName.Text.Trim();
                int w = (int)width.Value, h = (int)height.Value;
                BeginNativeOperation("Starting selected scene.", delegate() {
                    try {
                        ApplyEngineAudio(target, selection, false);
                        ApplyEngineScene(target, scene, title, w, h);
                    } catch {
                        try { target.SetTestPattern(); ApplyEngineAudio(target, previous, true); }
                        catch { rollbackFailed = true; FailClosedAudio(target); }
                        throw;
                    }
                }, delegate() { audioOnly = false; appliedSceneId = scene.Id; appliedAudio = selection; audioNeedsReview = false; mixPending = false;
                    if (launchInProgress) { captureWaitDeadline = DateTime.UtcNow.AddSeconds(15); }
                    status.Text = "Selected scene capture is local. Review the audio mix before publishing."; },
                delegate() { AudioUpdateFailed(previous, rollbackFailed); if (rollbackFailed) { audioOnly = false; } launchInProgress = false; });
                return;
            }
            // Stopping capture also ends outputs and recording, so confirmation is asked only when
            // either is active.
            if (engine.OutputsActive || engine.RecordingActive) {
                if (MessageBox.Show(this, "Stop capture and every active output?", "Stop capture", MessageBoxButtons.YesNo) != DialogResult.Yes) { return; }
            }
            StopCapture(false);
        }
        /// <summary>
        /// Stops the preview on the UI thread, then stops everything, disposes the engine and waits
        /// for native cleanup on the worker. With exit true, the completion calls Close again;
        /// OnClosing then finds no engine and finishes closing.
        /// </summary>
        void StopCapture(bool exit) {
            if (preview.IsRunning) { preview.Stop(); }
            Engine target = engine;
            BeginNativeOperation(exit ? "Stopping capture before exit." : "Stopping capture and all outputs.", delegate() {
                ShutdownNativeEngine(target);
            }, delegate() {
                // Clears every session flag at once, so no launch, network request or test
                // recording survives the engine.
                engine = null; audioOnly = testRecording = networkRequested = launchInProgress = countdownPending = false;
                ResetMeters();
                status.Text = "Capture stopped. Media engine inactive.";
                if (exit) { Close(); }
            }, null);
        }
        /// <summary>
        /// Refused while any network, launch or recording state is active. Three paths: start a
        /// microphone-only session, stop an existing one, or in a scene session turn the microphone
        /// input on and apply it.
        /// </summary>
        void TestMicrophone() {
            if (networkRequested || countdownPending || launchInProgress || (engine != null && (engine.OutputsActive || engine.RecordingActive))) { throw new InvalidOperationException("Stop outputs before using the local microphone test. Live microphone changes use the mixer controls."); }
            if (engine == null) { ConfigureNewSession(true); return; }
            if (audioOnly) {
                StopCapture(false);
                return;
            }
            // bindingAudio keeps the checkbox change from starting its own update;
            // ApplyAudioSelection then sends the selection once.
            bindingAudio = true;
            microphone.Enabled.Checked = true;
            bindingAudio = false;
            ApplyAudioSelection();
        }

        /// <summary>
        /// Without an engine the checkbox state is only stored; ConfigureNewSession reads it when a
        /// session starts.
        /// </summary>
        void TogglePreview() {
            if (engine == null) { return; }
            if (previewEnabled.Checked) {
                preview.Start((int)width.Value, (int)height.Value);
                return;
            }
            preview.Stop();
        }
        /// <summary>
        /// Snapshots the new and previously applied selections, then tries the new one on the
        /// worker; if that throws, the previous one is reapplied, and if that also throws the
        /// engine is failed closed.
        /// </summary>
        void ApplyAudioSelection() {
            // Returns without sending anything while another native operation runs or the form is
            // closing.
            if (engine == null || operationBusy || closing) { return; }
            Engine target = engine; AudioSelection selection = ReadAudioSelection();
            AudioSelection previous = appliedAudio; bool microphoneOnly = audioOnly; bool rollbackFailed = false;
            BeginNativeOperation("Updating selected audio inputs.", delegate() {
                try { ApplyEngineAudio(target, selection, microphoneOnly); }
                catch {
                    try { ApplyEngineAudio(target, previous, microphoneOnly); }
                    catch { rollbackFailed = true; FailClosedAudio(target); }
                    throw;
                }
            }, delegate() { appliedAudio = selection; audioNeedsReview = false; mixPending = false; status.Text = "Audio selection updated. Confirm meter activity and review a local recording."; },
            delegate() { AudioUpdateFailed(previous, rollbackFailed); });
        }

        /// <summary>
        /// Records the time of the last change; Tick sends the mix once 150 ms have passed since
        /// it. Example: changes at 0, 80 and 160 ms are sent together on the first tick at or after
        /// 310 ms.
        /// </summary>
        void MarkMixChanged() {
            if (bindingAudio) { return; }
            mixPending = true; mixChanged = DateTime.UtcNow;
        }

        /// <summary>
        /// Applies hotkey mute states queued during a native operation. The checkboxes are set,
        /// then the mix is sent directly on the UI thread; mixPending is cleared only if that call
        /// returns.
        /// </summary>
        void FlushQueuedMute() {
            if (!queuedMicrophoneMute.HasValue && !queuedDesktopMute.HasValue) { return; }
            if (queuedMicrophoneMute.HasValue) { microphone.Muted.Checked = queuedMicrophoneMute.Value; }
            if (queuedDesktopMute.HasValue) { desktop.Muted.Checked = queuedDesktopMute.Value; }
            queuedMicrophoneMute = queuedDesktopMute = null;
            mixPending = true;
            if (engine != null) {
                engine.SetAudioMix(desktop.Volume.Value / 100F, microphone.Volume.Value / 100F, desktop.Muted.Checked, microphone.Muted.Checked);
                appliedAudio = ReadAudioSelection(); mixPending = false;
            }
        }

        /// <summary>
        /// Rejects a missing selection or one flagged unavailable, so publishing and recording
        /// never pick another encoder on their own.
        /// </summary>
        void CheckEncoder() {
            EncoderOption selected = encoder.SelectedItem as EncoderOption;
            if (selected == null || !selected.Available) {
                throw new InvalidOperationException("Select an available H.264 encoder. x264 uses CPU and can increase load; unavailable choices never fall back automatically.");
            }
        }

        /// <summary>
        /// Needs a ready scene session, resolved audio and no active output or recording. The file
        /// goes into a recordings folder under the application directory, named with a UTC
        /// timestamp to seven fractional-second digits and a Z suffix, so repeated tests get
        /// distinct names.
        /// </summary>
        void RecordTest() {
            if (engine == null || audioOnly || !engine.CaptureReady) { throw new InvalidOperationException("Capture your selected scene and wait for its sources to be ready before recording."); }
            if (audioNeedsReview) { throw new InvalidOperationException("Audio state is unresolved. Stop capture, restart and verify the selected inputs before recording."); }
            if (engine.OutputsActive || engine.RecordingActive) { throw new InvalidOperationException("Stop network outputs and the current recording before a local test."); }
            CheckEncoder();
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recordings");
            Directory.CreateDirectory(directory);
            lastRecording = Path.Combine(directory, "BrinoZo-test-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "Z.flv");
            Engine target = engine;
            string path = lastRecording, selectedEncoder = SelectedEncoderId(); int rate = (int)bitrate.Value;
            AudioSelection audio = ReadAudioSelection();
            BeginNativeOperation("Starting an eight-second local recording.", delegate() {
                // The current slider mix is sent before recording starts, so the file reflects
                // what the user sees even if the debounce has not fired.
                target.SetAudioMix(audio.DesktopVolume, audio.MicVolume, audio.DesktopMuted, audio.MicMuted);
                target.StartTestRecording(path, selectedEncoder, rate);
            }, delegate() { appliedAudio = audio; mixPending = false;
                // Tick stops the recording through FinishLocalTest once recordingEnds passes or
                // the engine stops recording by itself.
                testRecording = true;
                recordingEnds = DateTime.UtcNow.AddSeconds(8);
                lastTestStatus = "";
                status.Text = "Recording locally. Speak and play game sound for the mix test."; }, null);
        }
        /// <summary>
        /// Refused while outputs or recording are active. Opens the latest test file in VLC when it
        /// exists under Program Files, otherwise through the shell's file association.
        /// </summary>
        void PlayTest() {
            if (engine != null) {
                if (engine.OutputsActive || engine.RecordingActive) { throw new InvalidOperationException("Stop outputs before playback to prevent the test audio from reaching a stream."); }
            }
            if (string.IsNullOrEmpty(lastRecording) || !File.Exists(lastRecording)) { throw new InvalidOperationException("Record a local test first."); }
            string vlc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC", "vlc.exe");
            if (File.Exists(vlc)) {
                Process.Start(new ProcessStartInfo(vlc, "\"" + lastRecording + "\"") { UseShellExecute = false });
            } else {
                Process.Start(new ProcessStartInfo(lastRecording) { UseShellExecute = true });
            }
            status.Text = "Review voice, game sound and sync with headphones. Playback does not prove platform delivery.";
        }

        /// <summary>
        /// Validates selected platforms in card order and throws on the first problem, so one bad
        /// selection blocks the whole launch. Kick is limited to 8000 Kbps and 1920x1080; each
        /// server must be an rtmp or rtmps URL with a host and no user info or fragment; a
        /// non-empty single-line key is required.
        /// </summary>
        List<Destination> ReadDestinations() {
            List<Destination> destinations = new List<Destination>();
            HashSet<string> targetIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlatformFields fields in platforms) {
                if (!fields.Enabled.Checked) { continue; }
                if (fields.Name == "Kick" && ((int)bitrate.Value > 8000 || (int)width.Value > 1920 || (int)height.Value > 1080)) {
                    throw new InvalidOperationException("Kick supports at most 8000 Kbps and 1920x1080. Lower the shared widescreen output or deselect Kick.");
                }
                string server = fields.Server.Text.Trim(), key = fields.Key.Text.Trim();
                Uri url;
                if (!Uri.TryCreate(server, UriKind.Absolute, out url) || (url.Scheme != "rtmp" && url.Scheme != "rtmps") || string.IsNullOrEmpty(url.Host)) { throw new InvalidOperationException(fields.Name + " needs its publishing server URL."); }
                if (!string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Fragment)) { throw new InvalidOperationException(fields.Name + " server must not contain a username/password or #fragment. Use the dashboard's ingest server and separate stream key."); }
                if (string.IsNullOrEmpty(key)) { throw new InvalidOperationException(fields.Name + " needs its stream key from the platform dashboard."); }
                if (server.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || key.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) { throw new InvalidOperationException("Publishing details must use a single line."); }
                if (!targetIds.Add(server.TrimEnd('/') + "/" + key)) { throw new InvalidOperationException("The same publishing destination appears twice."); }
                destinations.Add(new Destination { Name = fields.Name, Server = server, Key = key, Enabled = true, Portrait = fields.Name == "TikTok" });
            }
            // Selecting no platform is also an error, so callers always get at least one
            // destination.
            if (destinations.Count == 0) { throw new InvalidOperationException("Select at least one destination before launch."); }
            return destinations;
        }

        /// <summary>
        /// True when the TikTok card is checked.
        /// </summary>
        bool PortraitSelected() {
            foreach (PlatformFields fields in platforms) { if (fields.Name == "TikTok" && fields.Enabled.Checked) { return true; } }
            return false;
        }

        /// <summary>
        /// The primary button toggles: during a countdown or launch it cancels, while sending it
        /// stops, during a local recording it refuses, and otherwise it begins the countdown.
        /// </summary>
        void StartLive() {
            if (countdownPending || launchInProgress) { CancelStartup(); return; }
            if (networkRequested || (engine != null && engine.OutputsActive)) { StopOutputs(); return; }
            if (engine != null && engine.RecordingActive) { throw new InvalidOperationException("Finish the local recording before launching selected outputs."); }
            BeginLaunchCountdown();
        }

        /// <summary>
        /// Final gate once capture is ready: reads destinations and encoder, then on the worker
        /// sends the current mix and starts all outputs. If startupCancelRequested is set it
        /// returns without doing anything.
        /// </summary>
        void StartAllPreparedOutputs() {
            if (startupCancelRequested) { return; }
            if (profileNeedsReview) { throw new InvalidOperationException("The saved profile needs review. Enter and save a fresh setup before streaming."); }
            if (engine == null || audioOnly || !engine.CaptureReady) { throw new InvalidOperationException("Selected scene is not ready. No output started."); }
            if (audioNeedsReview) { throw new InvalidOperationException("Audio selection could not be restored. Stop capture, restart and verify the microphone before publishing."); }
            List<Destination> destinations = ReadDestinations();
            CheckEncoder();
            Engine target = engine;
            string selectedEncoder = SelectedEncoderId();
            int rate = (int)bitrate.Value, portraitRate = (int)portraitBitrate.Value;
            AudioSelection audio = ReadAudioSelection();
            // Any failure while starting stops every output on that engine before rethrowing, so a
            // partial start does not keep sending.
            BeginNativeOperation("Connecting " + destinations.Count + " selected destination(s).", delegate() {
                try { target.SetAudioMix(audio.DesktopVolume, audio.MicVolume, audio.DesktopMuted, audio.MicMuted);
                    target.StartOutputs(destinations, selectedEncoder, rate, portraitRate);
                } catch { StopAllNativeOutputs(target); throw; }
            }, delegate() {
                appliedAudio = audio;
                mixPending = false;
                networkRequested = true;
                lastNetworkStatus = "";
                status.Text = destinations.Count + " connection(s) requested. Sending is not platform-live confirmation; check your dashboards.";
            }, null);
        }

        /// <summary>
        /// Stops network outputs and the test recording but leaves the session and meters running;
        /// during a countdown or launch it cancels instead.
        /// </summary>
        void StopOutputs() {
            if (countdownPending || launchInProgress) { CancelStartup(); return; }
            if (engine == null) { return; }
            Engine target = engine;
            BeginNativeOperation("Stopping all outputs.", delegate() {
                StopAllNativeOutputs(target);
            }, delegate() {
                networkRequested = testRecording = false;
                status.Text = "Outputs stopped. Capture and local meters stay active until Stop capture.";
            }, null);
        }

        /// <summary>
        /// Called from Tick with the current stats text: completed is true when eight seconds
        /// passed and false when the engine stopped recording first. The frame count and active
        /// state are read before stopping.
        /// </summary>
        void FinishLocalTest(bool completed, string nativeStats) {
            Engine target = engine;
            bool active = engine.RecordingActive;
            long frames = SelfTest.ReadRecordingFrames(nativeStats);
            // Cleared before the stop runs so the next Tick does not call this again.
            testRecording = false;
            BeginNativeOperation("Finalizing the local test file.", target.StopTestRecording, delegate() {
                // The test counts as good only if it ran to time, was still recording, wrote
                // frames and left a file of at least 1024 bytes.
                bool fileExists = File.Exists(lastRecording)
                    && new FileInfo(lastRecording).Length >= 1024; // header alone can exist after failure
                lastTestStatus = completed && active && frames > 0 && fileExists
                    ? "Test file created. Use Play test with headphones to review voice, game sound and sync."
                    : "Local test stopped early or produced no usable file. Review output health.";
                status.Text = lastTestStatus;
            }, null);
        }

        /// <summary>
        /// Derives every button's enabled state and text from the session flags. While a native
        /// operation runs, outputs and recording are treated as inactive and the engine is not
        /// queried.
        /// </summary>
        void ReconcileControls() {
            if (closing) { return; }
            bool running = engine != null;
            bool outputsActive = !operationBusy && running && engine.OutputsActive;
            bool recordingActive = !operationBusy && running && (testRecording || engine.RecordingActive);
            bool startupWorking = countdownPending || launchInProgress;
            bool ready = !operationBusy && !startupWorking;
            // Capture is offered when a session exists (to stop it) or when the engine can
            // initialize (to start one).
            captureButton.Enabled = ready && (running || Engine.CanInitialize);
            captureButton.Text = running && !audioOnly ? "Stop capture" : "Capture selected";
            recordButton.Enabled = ready && running && !audioOnly && !outputsActive && !recordingActive && !audioNeedsReview;
            playButton.Enabled = ready && !outputsActive && !recordingActive && !string.IsNullOrEmpty(lastRecording) && File.Exists(lastRecording);
            // With audio unresolved the live button stays usable only as a stop control.
            liveButton.Enabled = ready && !recordingActive && (!audioNeedsReview || outputsActive || networkRequested);
            liveButton.Text = outputsActive || networkRequested ? "Stop streaming" : "Start selected";
            liveButton.BackColor = liveButton.Enabled ? accent : Color.FromArgb(43, 55, 72);
            // Stop stays enabled during a countdown or launch, even while busy, so Guard can route
            // it to CancelStartup.
            stopButton.Enabled = startupWorking || (ready && running);
            stopButton.Text = startupWorking ? "Cancel start" : "Stop all outputs";
            saveButton.Enabled = ready;
            micTestButton.Enabled = ready && (running || Engine.CanInitialize) && (!outputsActive && !recordingActive) && !networkRequested;
            micTestButton.Text = running && audioOnly ? "Stop mic test" : running ? "Enable / test microphone" : "Test microphone";
            width.Enabled = height.Enabled = fps.Enabled = obsPath.Enabled = displayName.Enabled = ready && !running;
            encoder.Enabled = bitrate.Enabled = portraitBitrate.Enabled = ready && !outputsActive && !recordingActive;
            previewEnabled.Enabled = micLimiter.Enabled = ready;
            // Scene controls are enabled in bulk first; applySceneButton and pauseButton are in
            // that set and are narrowed by the next two lines, so the order matters.
            foreach (Control c in sceneEditControls) { c.Enabled = ready; }
            applySceneButton.Enabled = ready && running && !audioOnly;
            pauseButton.Enabled = ready && running && !audioOnly;
            // IsPaused is read only when a session exists and no operation runs.
            pauseButton.Text = running && !operationBusy && engine.IsPaused ? "Resume program" : "Pause program";
            foreach (MixerStrip strip in new[] { desktop, microphone }) {
                strip.Enabled.Enabled = strip.Device.Enabled = strip.Volume.Enabled = strip.Muted.Enabled = ready;
            }
            foreach (PlatformFields fields in platforms) {
                fields.Enabled.Enabled = ready && !outputsActive && !recordingActive && !networkRequested;
                UpdatePlatform(fields);
                // UpdatePlatform may have enabled the fields; while outputs are active they are
                // locked again.
                if (outputsActive) { fields.Server.Enabled = fields.Key.Enabled = false; if (fields.ReadyAck != null) { fields.ReadyAck.Enabled = false; } }
            }
        }

        /// <summary>
        /// Puts both meters back to silence and "Not started" once no engine exists.
        /// </summary>
        void ResetMeters() {
            foreach (MixerStrip strip in new[] { desktop, microphone }) {
                strip.Meter.UpdateLevel(float.NegativeInfinity, false);
                strip.Level.Text = "Not started";
                strip.Level.ForeColor = muted;
            }
        }

        /// <summary>
        /// Checks in order: disabled, muted (a zero slider also counts), no frames, silence below
        /// -55 dB or infinite, then a level. Example: -12.3 shows "Signal -12.3 dB" in accent, -0.5
        /// shows "Near clipping! -0.5 dB" in red, -60 shows silence.
        /// </summary>
        void UpdateMeter(MixerStrip strip, float db, bool enabled, bool mutedInput, bool receiving) {
            // The meter bar animates only when the input is enabled, unmuted and receiving.
            strip.Meter.UpdateLevel(db, enabled && !mutedInput && receiving);
            if (!enabled) {
                strip.Level.Text = "Disabled"; strip.Level.ForeColor = muted; return;
            }
            if (mutedInput || strip.Volume.Value == 0) {
                strip.Level.Text = "Muted"; strip.Level.ForeColor = Color.FromArgb(242, 180, 104); return;
            }
            if (!receiving) {
                strip.Level.Text = "No audio frames - check device"; strip.Level.ForeColor = Color.FromArgb(242, 180, 104); return;
            }
            if (float.IsInfinity(db) || db < -55) {
                strip.Level.Text = "Receiving silence - speak to test"; strip.Level.ForeColor = muted; return;
            }
            strip.Level.Text = (db > -1 ? "Near clipping! " : "Signal ") + db.ToString("0.0") + " dB";
            strip.Level.ForeColor = db > -1 ? Color.FromArgb(246, 113, 112) : accent;
        }

        /// <summary>
        /// Runs every 100 ms. Process stats refresh once a second; everything else waits while a
        /// native operation runs. A countdown or launch takes the whole tick; otherwise it hides
        /// the preview when hidden, sends a settled mix, updates meters, and once a second
        /// refreshes health and detects stopped outputs and a finished test. Any exception only
        /// sets a status line.
        /// </summary>
        void Tick(object sender, EventArgs e) {
            if (closing) { return; }
            try {
                double elapsed = clock.Elapsed.TotalSeconds;
                bool statsDue = elapsed - lastStats >= 1.0;
                if (statsDue) {
                    using (Process process = Process.GetCurrentProcess()) {
                        TimeSpan total = process.TotalProcessorTime;
                        // Process CPU time over wall time, divided by core count. Example: 0.5 s
                        // of CPU in 1.0 s on 4 cores gives 12.5%; the 0.001 floor avoids dividing
                        // by zero.
                        double percent = (total - lastCpu).TotalSeconds / Math.Max(0.001, elapsed - lastStats) / Environment.ProcessorCount * 100;
                        lastCpu = total;
                        processStats.Text = (process.WorkingSet64 / 1048576D).ToString("0") + " MB RAM | " + percent.ToString("0.0") +
                            "% CPU | " + (preview.IsRunning ? "Preview on" : "Preview off") +
                            " | Saved credentials use Windows account encryption";
                    }
                    lastStats = elapsed;
                }
                // Stats still refresh while busy, but engine state is not touched until the
                // operation completes.
                if (operationBusy) { return; }
                // A launch error cancels both launch phases and reports through SafeError, so keys
                // are not shown.
                if (countdownPending || launchInProgress) {
                    try { AdvanceStartup(); }
                    catch (Exception ex) { countdownPending = launchInProgress = false; status.Text = "Launch blocked: " + SafeError(ex); ReconcileControls(); }
                    return;
                }
                if (engine != null) {
                    // A hidden or tray-minimized window stops the preview; bindingAudio keeps the
                    // checkbox change from re-entering TogglePreview.
                    if (!Visible && preview.IsRunning) {
                        preview.Stop();
                        bindingAudio = true; previewEnabled.Checked = false; bindingAudio = false;
                    }
                    // Sends the mix only after 150 ms without further changes, then records it as
                    // applied.
                    if (mixPending && (DateTime.UtcNow - mixChanged).TotalMilliseconds >= 150) {
                        engine.SetAudioMix(desktop.Volume.Value / 100F, microphone.Volume.Value / 100F,
                            desktop.Muted.Checked, microphone.Muted.Checked);
                        appliedAudio = ReadAudioSelection(); mixPending = false;
                    }
                    // Meters are polled only while the window can be seen.
                    if (Visible && WindowState != FormWindowState.Minimized) {
                        AudioLevels levels = engine.GetAudioLevels();
                        UpdateMeter(desktop, levels.DesktopDb, levels.DesktopEnabled, levels.DesktopMuted, levels.DesktopActive);
                        UpdateMeter(microphone, levels.MicDb, levels.MicEnabled, levels.MicMuted, levels.MicActive);
                    }
                    if (statsDue) {
                        string stats = engine.GetStats();
                        health.Text = "OUTPUT HEALTH\r\n" + stats + "\r\n" + engine.GetAudioStatus() + (lastNetworkStatus.Length == 0 ? "" : "\r\nPrevious network result:\r\n" + lastNetworkStatus) + (lastTestStatus.Length == 0 ? "" : "\r\n" + lastTestStatus);
                        captureState.Text = audioOnly ? "Local mic test" : engine.CaptureReady
                            ? "Active: " + AppliedSceneName() : "Waiting for source";
                        mode.Text = engine.IsPaused ? "PAUSED / SILENT PROGRAM"
                            : engine.OutputsActive ? "SENDING / CHECK PLATFORMS" : audioOnly ? "LOCAL MICROPHONE TEST" : "SELECTED SCENE / LOCAL";
                        // Outputs that ended without a user stop: the stats are kept as the
                        // previous network result and a cleanup operation runs; the early return
                        // skips ReconcileControls, which BeginNativeOperation already called.
                        if (networkRequested && !engine.OutputsActive) {
                            networkRequested = false; lastNetworkStatus = stats;
                            Engine target = engine;
                            BeginNativeOperation("Cleaning up stopped network outputs.", delegate() { target.StopOutputs(); }, delegate() { status.Text = "Network outputs stopped or failed. Review health before explicitly restarting."; }, null);
                            return;
                        }
                        // A recording that stopped early is finished as incomplete; one that
                        // reached eight seconds is finished as complete.
                        if (testRecording && !engine.RecordingActive) { FinishLocalTest(false, stats); }
                        else if (testRecording && DateTime.UtcNow >= recordingEnds) { FinishLocalTest(true, stats); }
                    }
                } else if (statsDue) {
                    // With no session, the labels and health text are reset once a second.
                    mode.Text = "IDLE"; captureState.Text = "Not capturing";
                    health.Text = "OUTPUT HEALTH\r\nMedia engine inactive. Nothing is being captured or broadcast." + (lastTestStatus.Length == 0 ? "" : "\r\n" + lastTestStatus);
                }
                if (statsDue) { ReconcileControls(); }
            } catch {
                status.Text = "Status unavailable. Stop outputs if connection health is uncertain.";
            }
        }

        /// <summary>
        /// Cancels any launch first. Refuses to close while a native operation runs. With a session
        /// it asks for confirmation if anything is active, cancels this close and stops capture
        /// with exit true, which closes again when done. Only with no session does it release
        /// hotkeys and the tray, stop the timer and clear server and key boxes.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) {
            if (countdownPending || launchInProgress) { CancelStartup(); }
            if (operationBusy) { e.Cancel = true; status.Text = "A native operation is still in progress. Close after it finishes."; return; }
            if (engine != null) {
                if (engine.OutputsActive || engine.RecordingActive) {
                    if (MessageBox.Show(this, "Exit and stop every active output?", "Close BrinoZo", MessageBoxButtons.YesNo) != DialogResult.Yes) { e.Cancel = true; return; }
                }
                e.Cancel = true;
                Guard(delegate() { StopCapture(true); });
                return;
            }
            if (preview.IsRunning) { preview.Stop(); }
            hotkeyManager.Dispose();
            // closing makes Tick, ReconcileControls, BeginNativeOperation and hotkey handling
            // return at once from here on.
            closing = true; timer.Stop();
            tray.Visible = false;
            tray.Dispose();
            foreach (PlatformFields fields in platforms) { fields.Server.Clear(); fields.Key.Clear(); }
        }

        /// <summary>
        /// Commits unsaved scene edits first so they are included, then snapshots every control
        /// into a new StreamProfile; scenes are cloned so the profile shares no objects with the
        /// form's list.
        /// </summary>
        public StreamProfile ReadProfile() {
            CommitSceneDraft();
            AudioSelection audio = ReadAudioSelection();
            StreamProfile profile = new StreamProfile { DisplayName = displayName.Text.Trim(), ObsPath = obsPath.Text.Trim(),
                Width = (int)width.Value, Height = (int)height.Value, Fps = int.Parse(fps.Text),
                Bitrate = (int)bitrate.Value, PortraitBitrate = (int)portraitBitrate.Value, EncoderId = SelectedEncoderId(),
                MicrophoneId = audio.MicId, DesktopId = audio.DesktopId, MicrophoneEnabled = audio.MicEnabled, DesktopEnabled = audio.DesktopEnabled,
                MicrophoneMuted = audio.MicMuted, DesktopMuted = audio.DesktopMuted, MicrophoneVolume = audio.MicVolume, DesktopVolume = audio.DesktopVolume,
                MicLimiter = audio.Limiter, Destinations = new List<SavedDestination>() };
            foreach (PlatformFields fields in platforms) {
                profile.Destinations.Add(new SavedDestination { Name = fields.Name, Server = fields.Server.Text.Trim(), Key = fields.Key.Text.Trim(), Enabled = fields.Enabled.Checked, Portrait = fields.Name == "TikTok" });
            }
            foreach (PlatformFields fields in platforms) {
                if (fields.Name == "YouTube") { profile.YouTubeAutoStartConfirmed = fields.ReadyAck.Checked; }
                if (fields.Name == "Kick") { profile.KickMetadataConfirmed = fields.ReadyAck.Checked; }
            }
            profile.Scenes = new List<SceneDefinition>();
            foreach (SceneDefinition scene in scenes) { profile.Scenes.Add(scene.Clone()); }
            profile.DefaultSceneId = defaultSceneId;
            // The startup scene is always saved as the default scene.
            profile.StartSceneId = defaultSceneId;
            profile.HotkeysEnabled = hotkeysEnabled.Checked;
            profile.Hotkeys = ReadHotkeys();
            return profile;
        }

        /// <summary>
        /// Allowed only with no session, operation or launch. An invalid profile sets
        /// profileNeedsReview and throws before any control changes. Hotkeys are unregistered until
        /// the next ApplyHotkeys.
        /// </summary>
        public void ApplyProfile(StreamProfile profile) {
            if (operationBusy || engine != null || countdownPending || launchInProgress) { throw new InvalidOperationException("Stop capture before loading a saved setup."); }
            try { ProfileStore.Validate(profile); }
            catch { profileNeedsReview = true; throw new InvalidOperationException("The profile is invalid. Enter and save a fresh setup before streaming."); }
            hotkeyManager.Dispose();
            // bindingAudio covers every assignment below so none of them starts a native update or
            // marks the mix pending.
            bindingAudio = true;
            try {
                scenes.Clear();
                foreach (SceneDefinition scene in profile.Scenes) { scenes.Add(scene.Clone()); }
                defaultSceneId = profile.DefaultSceneId;
                selectedSceneId = profile.DefaultSceneId;
                RefreshSceneChoices();
                hotkeysEnabled.Checked = profile.HotkeysEnabled;
                // A null chord becomes an empty editor, which leaves that action unbound.
                foreach (HotkeyBinding binding in profile.Hotkeys) { hotkeyEditors[binding.Action].Text = binding.Chord ?? ""; }
                displayName.Text = profile.DisplayName ?? "YOUR CHANNEL";
                obsPath.Text = profile.ObsPath ?? Engine.DefaultObsPath;
                // Out-of-range numbers are clamped rather than rejected: a saved width of 5000
                // loads as 3840.
                width.Value = Math.Max(width.Minimum, Math.Min(width.Maximum, profile.Width));
                height.Value = Math.Max(height.Minimum, Math.Min(height.Maximum, profile.Height));
                // Any saved rate other than 60 loads as 30.
                fps.SelectedItem = profile.Fps == 60 ? "60" : "30";
                bitrate.Value = Math.Max(bitrate.Minimum, Math.Min(bitrate.Maximum, profile.Bitrate));
                portraitBitrate.Value = Math.Max(portraitBitrate.Minimum, Math.Min(portraitBitrate.Maximum, profile.PortraitBitrate));
                // A blank saved encoder falls back to "jim_nvenc"; the loaded id is marked
                // available until a session replaces the list.
                SelectEncoderId(string.IsNullOrWhiteSpace(profile.EncoderId) ? "jim_nvenc" : profile.EncoderId, true);
                SelectDevice(desktop, profile.DesktopId ?? "default");
                SelectDevice(microphone, profile.MicrophoneId ?? "default");
                desktop.Enabled.Checked = profile.DesktopEnabled;
                microphone.Enabled.Checked = profile.MicrophoneEnabled;
                desktop.Muted.Checked = profile.DesktopMuted;
                microphone.Muted.Checked = profile.MicrophoneMuted;
                desktop.Volume.Value = (int)Math.Round(Math.Max(0F, Math.Min(1F, profile.DesktopVolume)) * 100F);
                microphone.Volume.Value = (int)Math.Round(Math.Max(0F, Math.Min(1F, profile.MicrophoneVolume)) * 100F);
                micLimiter.Checked = profile.MicLimiter;
                // Each card is first reset to unselected with an empty key; a saved destination
                // with a matching name, compared case-insensitively, then restores its server, key
                // and selection. Cards with no match keep their current server text.
                foreach (PlatformFields fields in platforms) {
                    fields.Enabled.Checked = false; fields.Key.Clear();
                    if (fields.ReadyAck != null) { fields.ReadyAck.Checked = fields.Name == "YouTube" ? profile.YouTubeAutoStartConfirmed : profile.KickMetadataConfirmed; }
                    if (profile.Destinations == null) { continue; }
                    foreach (SavedDestination saved in profile.Destinations) {
                        if (string.Equals(saved.Name, fields.Name, StringComparison.OrdinalIgnoreCase)) {
                            fields.Server.Text = saved.Server ?? ""; fields.Key.Text = saved.Key ?? ""; fields.Enabled.Checked = saved.Enabled;
                            break;
                        }
                    }
                }
            } finally { bindingAudio = false; }
        }

        /// <summary>
        /// Saves first, then reapplies hotkeys and refreshes scene names, since CommitSceneDraft
        /// inside ReadProfile may have renamed the selected scene; a successful save clears
        /// profileNeedsReview.
        /// </summary>
        void SaveCurrentProfile() {
            ProfileStore.Save(ReadProfile());
            ApplyHotkeys();
            RefreshSceneChoices();
            profileNeedsReview = false;
            status.Text = "Setup saved with Windows account encryption. The launcher will preflight only your selected destinations.";
        }

        /// <summary>
        /// Entry point for the desktop launcher's automatic start; refuses if anything is already
        /// starting or sending, so a second broadcast is never begun.
        /// </summary>
        void RequestSavedStart() {
            if (operationBusy || countdownPending || launchInProgress || networkRequested || (engine != null && engine.OutputsActive)) {
                status.Text = "BrinoZo is already starting or sending. The desktop launcher did not start a second broadcast.";
                return;
            }
            Guard(StartLive);
        }

        /// <summary>
        /// All launch checks run before the countdown: profile validity, destinations, YouTube and
        /// Kick acknowledgements, audio state, a non-blank name and a capturable scene. The setup
        /// is then saved, so every launch persists the current settings.
        /// </summary>
        void BeginLaunchCountdown() {
            if (profileNeedsReview) { throw new InvalidOperationException("The saved profile needs review. Enter and save a fresh setup before streaming."); }
            ProfileStore.Validate(ReadProfile());
            ReadDestinations();
            foreach (PlatformFields fields in platforms) {
                if (!fields.Enabled.Checked) { continue; }
                if (fields.Name == "YouTube" && !fields.ReadyAck.Checked) { throw new InvalidOperationException("Enable Auto-start on the intended YouTube broadcast bound to this key, then check the YouTube setup acknowledgement."); }
                if (fields.Name == "Kick" && !fields.ReadyAck.Checked) { throw new InvalidOperationException("Set the intended Kick title/category in its dashboard, then check the Kick setup acknowledgement."); }
            }
            if (audioNeedsReview) { throw new InvalidOperationException("Audio state is unresolved. Stop capture and verify the microphone before launching."); }
            if (string.IsNullOrWhiteSpace(displayName.Text)) { throw new InvalidOperationException("Choose your on-stream name before launch."); }
            ReadSceneForCapture();
            SaveCurrentProfile();
            // Resets any earlier cancel so it does not abort this launch.
            startupCancelRequested = false;
            countdownPending = true;
            countdownDeadline = DateTime.UtcNow.AddSeconds(3);
            status.Text = ReadDestinations().Count + " destination(s) configured. Starting in 3 seconds; Cancel start keeps you offline.";
            mode.Text = "START IN 3 / CANCEL AVAILABLE";
            ReconcileControls();
        }

        /// <summary>
        /// While a native operation runs, launchInProgress stays true so AdvanceStartup can see
        /// startupCancelRequested once the operation ends and finish the launch without outputs;
        /// otherwise the launch ends here.
        /// </summary>
        void CancelStartup() {
            startupCancelRequested = true;
            countdownPending = false;
            status.Text = operationBusy ? "Start canceled. Waiting for local native setup to finish; no publishing will start." : "Start canceled. No new output was started.";
            if (!operationBusy) { launchInProgress = false; }
            ReconcileControls();
        }

        /// <summary>
        /// Called from Tick while not busy. Counts down, then starts capture by one of three paths,
        /// each a native operation; later ticks check for a cancel, start outputs once the scene is
        /// ready, or give up at the 15-second deadline.
        /// </summary>
        void AdvanceStartup() {
            if (countdownPending) {
                // Rounds up, so 2.1 seconds left shows 3 and the countdown proceeds only when none
                // remain.
                int remaining = Math.Max(0, (int)Math.Ceiling((countdownDeadline - DateTime.UtcNow).TotalSeconds));
                mode.Text = "START IN " + remaining + " / CANCEL AVAILABLE";
                if (remaining > 0) { return; }
                countdownPending = false; launchInProgress = true;
                captureWaitDeadline = DateTime.UtcNow.AddSeconds(15);
                // No engine starts a new session; a microphone test is upgraded; a scene session
                // reapplies the selected scene, with the same id as the rollback target.
                if (engine == null) { ConfigureNewSession(false); }
                else if (audioOnly) { StartCapture(); }
                else { ApplySelectedSceneWithRollback(selectedSceneId); }
            }
            // After starting capture the operation is busy, so this returns until a later tick.
            if (!launchInProgress || operationBusy) { return; }
            if (startupCancelRequested) {
                launchInProgress = false;
                status.Text = "Start canceled. Capture may remain local; no new outputs were started.";
                ReconcileControls(); return;
            }
            // The session vanished, for example after a failed setup, so the launch ends quietly.
            if (engine == null) { launchInProgress = false; return; }
            if (engine.CaptureReady) { launchInProgress = false; StartAllPreparedOutputs(); return; }
            mode.Text = "WAITING FOR SELECTED SCENE";
            status.Text = engine.GetCaptureStatus();
            if (DateTime.UtcNow >= captureWaitDeadline) {
                launchInProgress = false;
                status.Text = "Launch blocked: the selected scene did not become ready. Check source availability and camera selection; no outputs started.";
                ReconcileControls();
            }
        }

        /// <summary>
        /// Builds the scene tab: six fixed rows of controls and a stretching status line. It starts
        /// with one scene named Main, which is both default and selected.
        /// </summary>
        void BuildScenes() {
            TabPage page = new TabPage("SCENES & SOURCES") { BackColor = card, Padding = new Padding(14) };
            outputTabs.TabPages.Add(page);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            for (int i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(layout);
            FlowLayoutPanel sceneRow = Flow();
            sceneChoice = Choice(245);
            // Changes made by RefreshSceneChoices are ignored through bindingScenes; user changes
            // go through Guard.
            sceneChoice.SelectedIndexChanged += delegate { if (!bindingScenes) Guard(ChangeSelectedScene); };
            sceneRow.Controls.AddRange(new Control[] { TextLabel("Scene", 9, text), sceneChoice,
                ButtonFor("New", delegate { AddScene(false); }, false), ButtonFor("Copy", delegate { AddScene(true); }, false),
                ButtonFor("Delete", DeleteScene, false), ButtonFor("Make default", MakeDefaultScene, false),
                ButtonFor("Use default", delegate { SelectNamed(sceneChoice, defaultSceneId, ""); }, false) });
            layout.Controls.Add(sceneRow, 0, 0);
            FlowLayoutPanel nameRow = Flow();
            sceneName = new TextBox { Width = 245, MaxLength = 64, Margin = new Padding(0, 4, 8, 0) };
            nameRow.Controls.AddRange(new Control[] { TextLabel("Name", 9, text), sceneName, ButtonFor("Edit layout / photo", EditSelectedLayout, false) });
            applySceneButton = ButtonFor("Apply scene", ApplySelectedScene, true); nameRow.Controls.Add(applySceneButton);
            pauseButton = ButtonFor("Pause program", TogglePause, false); nameRow.Controls.Add(pauseButton);
            layout.Controls.Add(nameRow, 0, 1);
            FlowLayoutPanel captureRow = Flow();
            captureChoice = Choice(665);
            captureChoice.Items.Add(new NamedChoice { Id = "", Name = "No window or display selected" }); captureChoice.SelectedIndex = 0;
            captureRow.Controls.AddRange(new Control[] { TextLabel("Capture", 9, text), captureChoice, ButtonFor("Refresh sources", RefreshCaptureSources, false) });
            layout.Controls.Add(captureRow, 0, 2);
            FlowLayoutPanel cursorRow = Flow();
            captureCursor = new CheckBox { Text = "Capture cursor", AutoSize = true, Checked = true, ForeColor = text };
            cursorRow.Controls.Add(captureCursor);
            cursorRow.Controls.Add(TextLabel("Choose a window or an entire display explicitly. Display capture includes everything shown there.", 9, muted));
            layout.Controls.Add(cursorRow, 0, 3);
            FlowLayoutPanel cameraRow = Flow();
            cameraEnabled = new CheckBox { Text = "Camera on", AutoSize = true, ForeColor = text };
            cameraChoice = Choice(595);
            cameraChoice.Items.Add(new NamedChoice { Id = "", Name = "No camera selected (off by default)" }); cameraChoice.SelectedIndex = 0;
            cameraRow.Controls.AddRange(new Control[] { cameraEnabled, cameraChoice, ButtonFor("List cameras", RefreshCameraSources, false) });
            layout.Controls.Add(cameraRow, 0, 4);
            layout.Controls.Add(TextLabel("Apply starts the selected inputs when local capture is active. Switching scenes during a stream applies immediately.", 9, muted), 0, 5);
            sceneStatus = new Label { Dock = DockStyle.Fill, ForeColor = accent, Text = "Choose a source, optionally add a camera or photo, then Capture selected. Scene changes are saved with Save setup." };
            layout.Controls.Add(sceneStatus, 0, 6);
            // Collects every non-label child of each row, buttons included, for bulk enabling in
            // ReconcileControls.
            foreach (Control row in layout.Controls) {
                foreach (Control child in row.Controls) { if (!(child is Label)) { sceneEditControls.Add(child); } }
            }
            scenes.Add(new SceneDefinition { Name = "Main" });
            defaultSceneId = selectedSceneId = scenes[0].Id;
            RefreshSceneChoices();
        }

        string AppliedSceneName() {
            SceneDefinition scene = scenes.Find(item => item.Id == appliedSceneId);
            return scene == null ? "selected scene" : scene.Name;
        }
        SceneDefinition SelectedScene() { return scenes.Find(scene => scene.Id == selectedSceneId); }
        /// <summary>
        /// Empty string when nothing is selected, matching the "no selection" entries.
        /// </summary>
        string ChoiceId(ComboBox choice) {
            NamedChoice selected = choice.SelectedItem as NamedChoice;
            return selected == null ? "" : selected.Id;
        }
        /// <summary>
        /// Selects the entry with the given id, treating null as empty; if none matches, adds one
        /// labeled with the saved name plus UnverifiedSuffix. Example: label "Game" becomes "Game
        /// (refresh to verify availability)", and a blank label becomes "Saved selection" with the
        /// suffix.
        /// </summary>
        void SelectNamed(ComboBox choice, string id, string label) {
            for (int i = 0; i < choice.Items.Count; i++) {
                if (((NamedChoice)choice.Items[i]).Id == (id ?? "")) { choice.SelectedIndex = i; return; }
            }
            choice.SelectedIndex = choice.Items.Add(new NamedChoice { Id = id ?? "", Name = (string.IsNullOrWhiteSpace(label) ? "Saved selection" : label) + UnverifiedSuffix });
        }
        /// <summary>
        /// Copies the editor controls into the selected scene object, stripping UnverifiedSuffix
        /// from the shown names. Skipped during bindingScenes so half-refreshed controls are never
        /// written back.
        /// </summary>
        void CommitSceneDraft() {
            SceneDefinition scene = SelectedScene();
            if (scene == null || bindingScenes) { return; }
            scene.Name = sceneName.Text.Trim();
            scene.CaptureId = ChoiceId(captureChoice); scene.CaptureName = captureChoice.Text.Replace(UnverifiedSuffix, "");
            scene.CaptureCursor = captureCursor.Checked;
            scene.CameraEnabled = cameraEnabled.Checked;
            scene.CameraId = ChoiceId(cameraChoice); scene.CameraName = cameraChoice.Text.Replace(UnverifiedSuffix, "");
            // The wide layout's size always follows the current output size.
            scene.Wide.Width = (int)width.Value; scene.Wide.Height = (int)height.Value;
        }
        /// <summary>
        /// Rebuilds the scene list, marking the default with " (default)", and loads the selected
        /// scene into the editor. The status line looks the default scene up by id, so
        /// defaultSceneId must name an existing scene, which DeleteScene maintains.
        /// </summary>
        void RefreshSceneChoices() {
            bindingScenes = true;
            try {
                sceneChoice.Items.Clear();
                foreach (SceneDefinition scene in scenes) {
                    sceneChoice.Items.Add(new NamedChoice { Id = scene.Id, Name = scene.Name + (scene.Id == defaultSceneId ? " (default)" : "") });
                }
                SelectNamed(sceneChoice, selectedSceneId, "");
                SceneDefinition selected = SelectedScene();
                if (selected == null) { return; }
                sceneName.Text = selected.Name;
                captureCursor.Checked = selected.CaptureCursor;
                cameraEnabled.Checked = selected.CameraEnabled;
                SelectNamed(captureChoice, selected.CaptureId, selected.CaptureName);
                SelectNamed(cameraChoice, selected.CameraId, selected.CameraName);
                sceneStatus.Text = "Selected: " + selected.Name + ". Default / startup: " + scenes.Find(s => s.Id == defaultSceneId).Name + ". Save setup to retain changes.";
            } finally { bindingScenes = false; }
        }
        /// <summary>
        /// During an operation or launch the list snaps back to the current scene. Otherwise the
        /// outgoing scene's edits are committed before switching, and in a scene session the new
        /// one is applied at once, restoring the previous id if that fails.
        /// </summary>
        void ChangeSelectedScene() {
            if (operationBusy || countdownPending || launchInProgress) { RefreshSceneChoices(); return; }
            string id = ChoiceId(sceneChoice);
            if (id == selectedSceneId) { return; }
            CommitSceneDraft();
            string previous = selectedSceneId;
            selectedSceneId = id;
            RefreshSceneChoices();
            if (engine != null && !audioOnly) { ApplySelectedSceneWithRollback(previous); }
        }
        /// <summary>
        /// Commits the current draft, then adds either a clone of the selected scene or a blank one
        /// with a fresh id. Example: with two scenes a new one is named "Scene 3". Names are cut to
        /// 64 characters, the editor's limit.
        /// </summary>
        void AddScene(bool copy) {
            CommitSceneDraft();
            if (scenes.Count >= 32) { throw new InvalidOperationException("The scene limit is 32."); }
            SceneDefinition scene = copy ? SelectedScene().Clone() : new SceneDefinition();
            scene.Id = Guid.NewGuid().ToString("N");
            scene.Name = copy ? "Copy of " + SelectedScene().Name : "Scene " + (scenes.Count + 1);
            if (scene.Name.Length > 64) { scene.Name = scene.Name.Substring(0, 64); }
            scenes.Add(scene);
            selectedSceneId = scene.Id;
            RefreshSceneChoices();
            sceneStatus.Text = "New scene selected as a draft. Choose inputs and Apply scene to use it.";
        }
        /// <summary>
        /// Refuses to remove the last scene or, while a session exists, the applied scene. If the
        /// default was removed, the first remaining scene becomes default, and the selection moves
        /// to the default.
        /// </summary>
        void DeleteScene() {
            if (scenes.Count == 1) { throw new InvalidOperationException("Keep at least one scene."); }
            if (engine != null && selectedSceneId == appliedSceneId) { throw new InvalidOperationException("Switch to another scene before deleting the active scene."); }
            scenes.Remove(SelectedScene());
            if (!scenes.Exists(s => s.Id == defaultSceneId)) { defaultSceneId = scenes[0].Id; }
            selectedSceneId = defaultSceneId;
            RefreshSceneChoices();
        }
        void MakeDefaultScene() {
            CommitSceneDraft();
            defaultSceneId = selectedSceneId;
            RefreshSceneChoices();
        }
        /// <summary>
        /// Opens the layout dialog on the committed scene; a null result means cancel. The edited
        /// scene replaces the old object at the same index.
        /// </summary>
        void EditSelectedLayout() {
            CommitSceneDraft();
            SceneDefinition scene = SelectedScene();
            scene.Wide.Width = (int)width.Value; scene.Wide.Height = (int)height.Value;
            SceneDefinition edited = LayoutEditor.ShowDialog(this, scene);
            if (edited == null) { return; }
            scenes[scenes.IndexOf(scene)] = edited;
            RefreshSceneChoices();
            sceneStatus.Text = "Layout updated as a draft. Apply scene to change current capture; Save setup to retain it.";
        }
        /// <summary>
        /// Runs on the UI thread with a temporary engine disposed at the end. Only sources reported
        /// available are listed; the scene's saved source is reselected, or shown as unverified if
        /// absent.
        /// </summary>
        void RefreshCaptureSources() {
            CommitSceneDraft();
            using (Engine probe = new Engine()) {
                captureChoice.Items.Clear();
                captureChoice.Items.Add(new NamedChoice { Id = "", Name = "No window or display selected" });
                foreach (CaptureOption option in probe.GetCaptureSources()) {
                    if (option.Available) { captureChoice.Items.Add(new NamedChoice { Id = option.Id, Name = option.Name }); }
                }
            }
            SceneDefinition scene = SelectedScene();
            SelectNamed(captureChoice, scene.CaptureId, scene.CaptureName);
            sceneStatus.Text = "Available sources refreshed. No capture was started.";
        }
        /// <summary>
        /// Lists cameras on the worker, from the running engine or from a temporary 1280x720 at 30
        /// fps probe. After a probe it waits up to 12 seconds, polling every 100 ms, for the engine
        /// to be reusable, and fails otherwise.
        /// </summary>
        void RefreshCameraSources() {
            CommitSceneDraft();
            Engine target = engine;
            AudioDeviceOption[] options = null;
            string installation = obsPath.Text.Trim();
            BeginNativeOperation("Listing camera devices without starting capture.", delegate() {
                if (target != null) { options = target.GetCameraDevices(); return; }
                using (Engine probe = new Engine()) {
                    probe.Initialize(installation, 1280, 720, 30);
                    options = probe.GetCameraDevices();
                }
                DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                while (!Engine.CanInitialize && DateTime.UtcNow < deadline) { Thread.Sleep(100); }
                if (!Engine.CanInitialize) { throw new InvalidOperationException("Camera discovery cleanup is still running. Capture will remain unavailable until the driver releases the engine."); }
            }, delegate() {
                // The rebuilt list keeps the scene's saved camera, marked unverified if it is no
                // longer listed.
                cameraChoice.Items.Clear();
                cameraChoice.Items.Add(new NamedChoice { Id = "", Name = "No camera selected" });
                foreach (AudioDeviceOption option in options) { cameraChoice.Items.Add(new NamedChoice { Id = option.Id, Name = option.Name }); }
                SceneDefinition scene = SelectedScene();
                SelectNamed(cameraChoice, scene.CameraId, scene.CameraName);
                sceneStatus.Text = "Camera list refreshed. Enable a selected camera and Apply scene to capture it.";
            }, null);
        }
        /// <summary>
        /// Returns a validated clone, so the worker gets a snapshot unaffected by later edits. The
        /// first validation problem is thrown. A scene needs at least one visual: a capture source,
        /// an enabled camera with an id, or a background photo in either layout.
        /// </summary>
        SceneDefinition ReadSceneForCapture() {
            CommitSceneDraft();
            SceneDefinition scene = SelectedScene().Clone();
            List<string> problems = scene.Validate(true);
            if (problems.Count > 0) { throw new InvalidOperationException(problems[0]); }
            if (scene.CameraEnabled && string.IsNullOrWhiteSpace(scene.CameraId)) { throw new InvalidOperationException("Choose a camera or turn Camera on off."); }
            if (string.IsNullOrWhiteSpace(scene.CaptureId) && !scene.CameraEnabled && string.IsNullOrWhiteSpace(scene.Wide.BackgroundPath) && string.IsNullOrWhiteSpace(scene.Portrait.BackgroundPath)) {
                throw new InvalidOperationException("Choose a window/display, enable a selected camera, or add a photo in Edit layout before capture.");
            }
            return scene;
        }
        /// <summary>
        /// Wide layout rectangles scale to the current output size; portrait rectangles always use
        /// 720x1280.
        /// </summary>
        static void ApplyEngineScene(Engine target, SceneDefinition scene, string title, int w, int h) {
            target.SwitchScene(scene.CaptureId, scene.CaptureCursor, scene.CameraEnabled, scene.CameraId, title,
                scene.Wide.BackgroundPath, scene.Wide.Content.ToRectangle(w, h), scene.Wide.Camera.ToRectangle(w, h),
                scene.Portrait.BackgroundPath, scene.Portrait.Content.ToRectangle(720, 1280), scene.Portrait.Camera.ToRectangle(720, 1280));
        }
        /// <summary>
        /// Without a scene session only the draft is stored; a running scene session reapplies the
        /// selected scene.
        /// </summary>
        void ApplySelectedScene() {
            if (engine == null || audioOnly) {
                CommitSceneDraft(); RefreshSceneChoices();
                status.Text = "Scene saved as a draft. Capture selected starts its inputs.";
                return;
            }
            ApplySelectedSceneWithRollback(selectedSceneId);
        }
        /// <summary>
        /// previous is the scene id restored in the list if reading or applying fails; a failure
        /// also ends any launch in progress.
        /// </summary>
        void ApplySelectedSceneWithRollback(string previous) {
            SceneDefinition scene;
            try { scene = ReadSceneForCapture(); }
            catch { selectedSceneId = previous; RefreshSceneChoices(); throw; }
            Engine target = engine; string title = displayName.Text.Trim();
            int w = (int)width.Value, h = (int)height.Value;
            BeginNativeOperation("Applying scene: " + scene.Name + ".", delegate() {
                ApplyEngineScene(target, scene, title, w, h);
            }, delegate() {
                appliedSceneId = scene.Id;
                sceneStatus.Text = "Applied: " + scene.Name + ". " + (target.IsPaused ? "Program remains paused." : "Review the preview and platform dashboards.");
            }, delegate() { selectedSceneId = previous; RefreshSceneChoices(); launchInProgress = false; });
        }
        /// <summary>
        /// Ignored during operations and launches. Wraps around: with three scenes, step -1 from
        /// index 0 gives (0 - 1 + 3) % 3 = 2. Setting SelectedIndex fires the change handler, which
        /// applies the scene.
        /// </summary>
        void CycleScene(int step) {
            if (operationBusy || countdownPending || launchInProgress) { return; }
            int index = scenes.IndexOf(SelectedScene());
            sceneChoice.SelectedIndex = (index + step + scenes.Count) % scenes.Count;
        }
        /// <summary>
        /// Reads the pause state on the UI thread before the operation and sends its opposite;
        /// connections stay open either way.
        /// </summary>
        void TogglePause() {
            if (engine == null || audioOnly) { status.Text = "Start local scene capture before pausing the program."; return; }
            Engine target = engine; bool pause = !target.IsPaused;
            BeginNativeOperation(pause ? "Pausing program video and audio; connections remain open." : "Resuming selected scene and saved audio mix.", delegate() {
                target.SetPaused(pause);
            }, delegate() {
                status.Text = pause ? "PAUSED: break slate and silent program audio. Connections stay open." : "Program resumed.";
            }, null);
        }

        /// <summary>
        /// Builds one chord editor per HotkeyManager action. Unchecking the enable box releases
        /// registrations at once; checking it registers nothing until Apply hotkeys or Save setup.
        /// </summary>
        void BuildHotkeys() {
            TabPage page = new TabPage("HOTKEYS") { BackColor = card, Padding = new Padding(14) };
            outputTabs.TabPages.Add(page);
            FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            page.Controls.Add(list);
            hotkeysEnabled = new CheckBox { Text = "Enable my configured global hotkeys", AutoSize = true, ForeColor = text };
            list.Controls.Add(hotkeysEnabled);
            foreach (string action in HotkeyManager.Actions) {
                FlowLayoutPanel row = new FlowLayoutPanel { Width = 960, Height = 31, WrapContents = false };
                row.Controls.Add(new Label { Text = action == "MicMute" ? "Microphone mute" : action == "DesktopMute" ? "Desktop mute" : action == "PauseResume" ? "Pause / resume" : action == "NextScene" ? "Next scene" : "Previous scene", Width = 145, ForeColor = text });
                TextBox editor = new TextBox { Width = 220, MaxLength = 64 };
                hotkeyEditors.Add(action, editor);
                row.Controls.Add(editor);
                row.Controls.Add(TextLabel("e.g. Ctrl+Alt+M; blank leaves this action unbound", 9, muted));
                list.Controls.Add(row);
            }
            list.Controls.Add(ButtonFor("Apply hotkeys", ApplyHotkeys, false));
            hotkeyStatus = new Label { AutoSize = true, ForeColor = accent, Text = "Hotkeys off by default. Apply, then Save setup to retain your choice." };
            list.Controls.Add(hotkeyStatus);
            hotkeysEnabled.CheckedChanged += delegate {
                if (!hotkeysEnabled.Checked) { hotkeyManager.Dispose(); hotkeyStatus.Text = "Global hotkeys off."; }
            };
        }
        /// <summary>
        /// One binding per action in HotkeyManager order, with trimmed text; a blank chord is kept.
        /// </summary>
        List<HotkeyBinding> ReadHotkeys() {
            List<HotkeyBinding> bindings = new List<HotkeyBinding>();
            foreach (string action in HotkeyManager.Actions) {
                bindings.Add(new HotkeyBinding { Action = action, Chord = hotkeyEditors[action].Text.Trim() });
            }
            return bindings;
        }
        /// <summary>
        /// Passes IntPtr.Zero when the window has no handle yet; the manager's returned text
        /// becomes the hotkey status.
        /// </summary>
        void ApplyHotkeys() {
            hotkeyStatus.Text = hotkeyManager.Apply(IsHandleCreated ? Handle : IntPtr.Zero, ReadHotkeys(), hotkeysEnabled.Checked, allowHotkeys);
        }
        /// <summary>
        /// For message 0x0312 the WParam value is resolved to an action name and handled; every
        /// message, that one included, still reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if (message.Msg == 0x0312) {
                HandleHotkeyAction(hotkeyManager.Resolve(message.WParam.ToInt32()));
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Mute hotkeys flip the checkbox immediately, marking the mix pending, and when an
        /// operation is running also queue the value for FlushQueuedMute. Pause and scene hotkeys
        /// are ignored during operations and launches and run through Guard.
        /// </summary>
        void HandleHotkeyAction(string action) {
            if (action == null || closing) { return; }
            if (action == "MicMute") {
                microphone.Muted.Checked = !microphone.Muted.Checked;
                if (operationBusy) { queuedMicrophoneMute = microphone.Muted.Checked; }
                return;
            }
            if (action == "DesktopMute") {
                desktop.Muted.Checked = !desktop.Muted.Checked;
                if (operationBusy) { queuedDesktopMute = desktop.Muted.Checked; }
                return;
            }
            if (operationBusy || countdownPending || launchInProgress) { return; }
            if (action == "PauseResume") { Guard(TogglePause); return; }
            if (action == "NextScene") { Guard(delegate { CycleScene(1); }); return; }
            if (action == "PreviousScene") { Guard(delegate { CycleScene(-1); }); }
        }
        /// <summary>
        /// Hotkey registrations are released when the window handle goes away.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) {
            hotkeyManager.Dispose();
            base.OnHandleDestroyed(e);
        }
    }
}
