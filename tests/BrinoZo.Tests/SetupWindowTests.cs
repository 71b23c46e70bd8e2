/*
 * Drives MainForm through its controls and checks what ends up in form.ReadProfile and in
 * ProfileStore's file, comparing JavaScriptSerializer output so any field lost along the way shows
 * as a difference. WindowTest supplies the form, Open, Status, Choose, Idle and the temporary
 * folder. Click presses a button found by its text and returns the message the click produced,
 * with null meaning no complaint. Reopen rebuilds the window from the saved file. Clicking the
 * layout editor's button does not return until the editor closes, so EditLayout arms a timer first
 * and does its edits from the timer's ticks.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace BrinoZo.Tests
{
    /// <summary>
    /// The idle window jobs: opening, rendering, setup, scenes, sources, cameras, layout editor.
    /// </summary>
    public class SetupWindowTests : WindowTest
    {
        /// <summary>
        /// Reads a combo box field of the form by its field name.
        /// </summary>
        ComboBox Choice(string name) { return StandIn.Field<ComboBox>(form, name); }
        string Click(string button) { return StandIn.Answer(StandIn.Find<Button>(form, button).PerformClick); }
        /// <summary>
        /// Walks the form's platform list and returns the named field of the entry whose Name
        /// matches, or default(T) when no platform matches.
        /// </summary>
        T Platform<T>(string name, string field)
        {
            foreach (object p in StandIn.Field<IList>(form, "platforms"))
                if (StandIn.Field<string>(p, "Name") == name) return StandIn.Field<T>(p, field);
            return default(T);
        }
        /// <summary>
        /// The new window must take everything from the profile on disk.
        /// </summary>
        void Reopen()
        {
            Dispose();
            Open();
        }

        [Fact]
        public void MainWindowOpensWithTheWelcomeText()
        {
            Open();
            Assert.StartsWith("Welcome", Status);
            // Saved directly through ProfileStore, so loading is tested separately from the
            // window's own save path.
            var saved = new StreamProfile { Width = 1920, Height = 1080, Fps = 60, EncoderId = "obs_x264", DesktopVolume = .3f, MicLimiter = false };
            saved.Destinations[2].Key = "live_twitch"; saved.Destinations[2].Enabled = true;
            saved.Scenes[0].Name = "Racing"; saved.Scenes[0].CaptureId = "window:x"; saved.Scenes[0].CaptureName = "Pixel Racer";
            // Uses the exact text the window stores for "no camera", so the whole-profile
            // comparison below matches.
            saved.Scenes[0].CameraName = "No camera selected (off by default)"; // as the window writes "no camera"
            saved.Hotkeys[0].Chord = "Ctrl+Alt+M";
            saved.Scenes[0].Wide.Width = 1920; saved.Scenes[0].Wide.Height = 1080;
            ProfileStore.Save(saved);
            Reopen();
            Assert.StartsWith("Saved setup loaded", Status);
            Assert.Equal(1920, StandIn.Field<NumericUpDown>(form, "width").Value);
            Assert.Equal("60", Choice("fps").Text);
            Assert.StartsWith("x264", Choice("encoder").Text);
            Assert.True(Platform<CheckBox>("Twitch", "Enabled").Checked);
            Assert.Equal("live_twitch", Platform<TextBox>("Twitch", "Key").Text);
            // The default scene carries the "(default)" suffix.
            Assert.Equal("Racing (default)", Choice("sceneChoice").Text);
            // A saved capture that has not been checked against the current sources shows this
            // suffix.
            Assert.Equal("Pixel Racer (refresh to verify availability)", Choice("captureChoice").Text);
            Assert.Equal(new JavaScriptSerializer().Serialize(saved), new JavaScriptSerializer().Serialize(form.ReadProfile()));

            // This text lacks the profile header, so the load fails.
            File.WriteAllText(ProfileStore.FilePath, "damaged");
            Reopen();
            Assert.StartsWith("Saved setup could not be read", Status);
            // While the failed load is unresolved, Start refuses with a warning. A successful save
            // clears it, and the later Start can return null, hence the "??".
            Assert.Contains("needs review", Click("Start selected"));
            Assert.Null(Click("Save setup"));
            Assert.DoesNotContain("needs review", Click("Start selected") ?? "");
        }

        [Fact]
        public void RenderUiDescribesTheChosenTabAndNeedsAPath()
        {
            // Calls the assembly's entry point with arguments and treats its return value as the
            // exit code.
            MethodInfo main = typeof(MainForm).Assembly.EntryPoint;
            // "--render-ui" without a file path returns 2.
            Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--render-ui" } }));
            // Each pair is an extra option and the tab title the description file must name.
            string[][] cases = { new[] { "", "SCENES & SOURCES" }, new[] { "--small", "SCENES & SOURCES" }, new[] { "--optional", "Engine & help" },
                new[] { "--hotkeys", "HOTKEYS" }, new[] { "--destinations", "CHOOSE DESTINATIONS" } };
            foreach (string[] option in cases)
            {
                string png = Path.Combine(folder, "ui" + option[0] + ".png");
                // Exit code 0 writes the PNG plus a ".txt" description beside it, whose "Tab: "
                // line ends in CRLF.
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--render-ui", png, option[0] } }));
                Assert.True(new FileInfo(png).Length > 0);
                Assert.Contains("Tab: " + option[1] + "\r\n", File.ReadAllText(png + ".txt"));
            }
            // Rendering never writes a profile.
            Assert.False(File.Exists(ProfileStore.FilePath));
        }

        [Fact]
        public void SaveSetupBringsEverythingBackAndRefusesAnInvalidScene()
        {
            Open();
            // The ReadyAck boxes for Kick and YouTube come back as KickMetadataConfirmed and
            // YouTubeAutoStartConfirmed.
            Platform<CheckBox>("Kick", "Enabled").Checked = true;
            Platform<TextBox>("Kick", "Server").Text = "rtmps://127.0.0.1/app";
            Platform<TextBox>("Kick", "Key").Text = "sk_kick";
            Platform<CheckBox>("Kick", "ReadyAck").Checked = true;
            Platform<CheckBox>("YouTube", "ReadyAck").Checked = true;
            StandIn.Field<NumericUpDown>(form, "height").Value = 1080;
            StandIn.Field<NumericUpDown>(form, "portraitBitrate").Value = 5000;
            // Index 1 is "obs_x264", as the check after reopening confirms.
            Choice("encoder").SelectedIndex = 1;
            StandIn.Field<CheckBox>(form, "micLimiter").Checked = false;
            StandIn.Find<CheckBox>(form, "Enable my configured global hotkeys").Checked = true;
            // hotkeyEditors maps action names to their text boxes.
            StandIn.Field<System.Collections.Generic.Dictionary<string, TextBox>>(form, "hotkeyEditors")["NextScene"].Text = "Ctrl+Alt+N";
            Click("New");
            StandIn.Field<TextBox>(form, "sceneName").Text = "Chat";
            Click("Make default");
            Assert.Null(Click("Save setup"));
            // Serialized before reopening so the reloaded profile can be compared with it.
            string saved = new JavaScriptSerializer().Serialize(form.ReadProfile());
            Reopen();
            StreamProfile loaded = form.ReadProfile();
            Assert.Equal(saved, new JavaScriptSerializer().Serialize(loaded));
            Assert.Equal(new[] { "Main", "Chat" }, loaded.Scenes.Select(s => s.Name));
            Assert.Equal(loaded.Scenes[1].Id, loaded.DefaultSceneId);
            Assert.Equal("sk_kick", loaded.Destinations[3].Key);
            Assert.True(loaded.KickMetadataConfirmed && loaded.YouTubeAutoStartConfirmed && loaded.HotkeysEnabled && !loaded.MicLimiter);
            Assert.Equal("Ctrl+Alt+N", loaded.Hotkeys.Find(h => h.Action == "NextScene").Chord);
            Assert.Equal(new object[] { 1080, 5000, "obs_x264" }, new object[] { loaded.Height, loaded.PortraitBitrate, loaded.EncoderId });

            // A refused save must leave the file byte for byte as it was.
            byte[] before = File.ReadAllBytes(ProfileStore.FilePath);
            StandIn.Field<TextBox>(form, "sceneName").Text = "";
            Assert.Equal("Use a scene name of 1 to 64 characters on one line.", Click("Save setup"));
            Assert.Equal(before, File.ReadAllBytes(ProfileStore.FilePath));
        }

        [Fact]
        public void ScenesAreAddedCopiedDeletedAndSwitched()
        {
            Open();
            ComboBox scenes = Choice("sceneChoice");
            TextBox name = StandIn.Field<TextBox>(form, "sceneName");
            // Deleting the only scene is refused.
            Assert.Equal("Keep at least one scene.", Click("Delete"));
            Click("New");
            Assert.Equal("Scene 2", name.Text);
            name.Text = "Chat";
            // Copy names the new scene "Copy of" plus the current name and selects it.
            Click("Copy");
            Assert.Equal("Copy of Chat", name.Text);
            Click("Make default");
            scenes.SelectedIndex = 0;
            Assert.Equal("Main", name.Text);
            // "Use default" selects the default scene, which is the copy.
            Click("Use default");
            Assert.Equal("Copy of Chat (default)", scenes.Text);
            // Deleting the default copy passes the default role back to Main, as the item list
            // shows.
            Assert.Null(Click("Delete"));
            Assert.Equal(new[] { "Main (default)", "Chat" }, scenes.Items.Cast<object>().Select(o => o.ToString()));
            while (scenes.Items.Count < 32) Click("New");
            // After 32 scenes, New refuses.
            Assert.Equal("The scene limit is 32.", Click("New"));

            scenes.SelectedIndex = 0;
            Click("Refresh sources");
            Choose(Choice("captureChoice"), "Pixel Racer");
            Assert.Null(StandIn.Answer(StandIn.Field<Button>(form, "captureButton").PerformClick));
            // The capture state updates later, so WaitFor polls the label, and Status serves as
            // the failure message.
            Assert.True(StandIn.WaitFor(() => StandIn.Field<Label>(form, "captureState").Text == "Active: Main"), Status);
            // The scene being captured cannot be deleted.
            Assert.Equal("Switch to another scene before deleting the active scene.", Click("Delete"));
        }

        [Fact]
        public void RefreshSourcesListsWhatIsAvailableAndKeepsAMissingSavedOne()
        {
            Open();
            ComboBox capture = Choice("captureChoice");
            Click("Refresh sources");
            // The "none" entry comes first, then windows with their process names, then displays
            // with their sizes.
            Assert.Equal(new[] { "No window or display selected", "Pixel Racer [racer.exe]", "Stream Notes - Web Browser [browser.exe]", @"Display \\.\DISPLAY1 (1920x1080)" },
                capture.Items.Cast<object>().Select(o => o.ToString()));
            Choose(capture, "Pixel Racer");
            Assert.Null(Click("Save setup"));
            Reopen();
            Assert.Equal("Pixel Racer [racer.exe] (refresh to verify availability)", Choice("captureChoice").Text);
            // Replaces the machine description with one where the "window 4242" line starts with
            // "#", so that window no longer shows up.
            StandIn.UseMachine(StandIn.DefaultMachine.Replace("window 4242", "# window 4242"), folder);
            Click("Refresh sources");
            capture = Choice("captureChoice");
            Assert.Equal("Pixel Racer [racer.exe] (refresh to verify availability)", capture.Text);
            // Three available entries plus the kept missing one still make 4 items.
            Assert.Equal(4, capture.Items.Count);
        }

        [Fact]
        public void CamerasAreListedIdleAndWhileCapturingAndCameraOnNeedsOne()
        {
            Open();
            Click("Refresh sources");
            Choose(Choice("captureChoice"), "Pixel Racer");
            StandIn.Field<CheckBox>(form, "cameraEnabled").Checked = true;
            Button capture = StandIn.Field<Button>(form, "captureButton");
            // With Camera on and no camera chosen, capture refuses to start.
            Assert.Equal("Choose a camera or turn Camera on off.", StandIn.Answer(capture.PerformClick));
            Assert.Null(Click("List cameras"));
            // Camera listing finishes in the background; Idle is awaited for up to 20000 ms.
            Assert.True(StandIn.WaitFor(Idle, 20000));
            Assert.True(Engine.CanInitialize);
            ComboBox cameras = Choice("cameraChoice");
            Choose(cameras, "USB Video Camera");
            Assert.Equal("USB Video Camera", cameras.Text);
            Assert.Null(StandIn.Answer(capture.PerformClick));
            Assert.True(StandIn.WaitFor(() => StandIn.Field<Label>(form, "captureState").Text == "Active: Main"), Status);
            Assert.Null(Click("List cameras"));
            Assert.True(StandIn.WaitFor(Idle, 20000));
            Assert.Equal("USB Video Camera", Choice("cameraChoice").Text);
            // Listing again while capturing keeps the chosen camera and the same two entries.
            Assert.Equal(2, Choice("cameraChoice").Items.Count);
        }

        /// <summary>
        /// Opens the layout editor through its button, runs edit on it, then clicks finish.
        /// </summary>
        void EditLayout(Action<LayoutEditorForm> edit, string finish)
        {
            // A Windows Forms timer ticks on the UI thread, so its handler still runs while the
            // editor is open.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // Ticks do nothing until the editor is visible.
                    LayoutEditorForm editor = Application.OpenForms.OfType<LayoutEditorForm>().FirstOrDefault(f => f.Visible);
                    if (editor == null) return;
                    // Stopped first so the edits run only once.
                    timer.Stop();
                    edit(editor);
                    // The finish button closes the editor, which lets the Click below return.
                    StandIn.Find<Button>(editor, finish).PerformClick();
                };
                timer.Start();
                Assert.Null(Click("Edit layout / photo"));
            }
        }

        static void Press(LayoutEditorForm editor, string button) { StandIn.Find<Button>(editor, button).PerformClick(); }
        static void Mouse(LayoutCanvas canvas, string name, int x, int y)
        {
            // Calls the protected mouse handler by reflection with a left-button event at pixel
            // (x, y).
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }
        /// <summary>
        /// Rounds to three decimals so tiny float differences do not affect the string comparisons.
        /// </summary>
        static string Box(SourcePlacement p) { return string.Format("{0:0.###} {1:0.###} {2:0.###} {3:0.###}", p.X, p.Y, p.Width, p.Height); }

        [Fact]
        public void LayoutEditorButtonsFieldsDragAndKeysChangeTheSavedScene()
        {
            Open();
            // Snapshot of the scene taken so it can be compared after Cancel.
            string before = new JavaScriptSerializer().Serialize(form.ReadProfile().Scenes[0]);
            EditLayout(editor =>
            {
                Press(editor, "Bottom-right camera");
                Press(editor, "Inset capture over photo");
            }, "Cancel");
            Assert.Equal(before, new JavaScriptSerializer().Serialize(form.ReadProfile().Scenes[0]));

            EditLayout(editor =>
            {
                LayoutCanvas wide = StandIn.Field<LayoutCanvas>(editor, "wide"), portrait = StandIn.Field<LayoutCanvas>(editor, "portrait");
                NumericUpDown[] fields = StandIn.Field<NumericUpDown[]>(editor, "geometry");
                TabControl tabs = StandIn.Field<TabControl>(editor, "tabs");
                Press(editor, "Bottom-right camera");
                // The geometry fields show percentages in X, Y, width, height order, so X 0.74
                // appears as 74.
                Assert.Equal("0.74 0.66 0.24 0.32", Box(wide.Layout.Camera));
                Assert.Equal(74m, fields[0].Value);
                Press(editor, "Inset capture over photo");
                Assert.Equal("0.05 0.12 0.9 0.76", Box(wide.Layout.Content));
                // Width goes to 0.5 first. The X of 90% is then limited to 1 − 0.5, which gives
                // 0.5.
                fields[2].Value = 50; fields[0].Value = 90;
                Assert.Equal("0.5 0.12 0.5 0.76", Box(wide.Layout.Content));
                Press(editor, "Fill canvas");
                Assert.Equal("0 0 1 1", Box(wide.Layout.Content));
                // Unchecking the guide hides the camera box on the wide canvas.
                StandIn.Find<CheckBox>(editor, "Show camera guide").Checked = false;
                Assert.False(wide.ShowCamera);

                // Tab 1 is the portrait view, so the presets and fields below act on the portrait
                // canvas.
                tabs.SelectedIndex = 1;
                Press(editor, "Bottom-right camera");
                Press(editor, "Copy placement from other view");
                Assert.Equal("0 0 1 1", Box(portrait.Layout.Content));
                Assert.Equal("0.74 0.66 0.24 0.32", Box(portrait.Layout.Camera));
                // 20% sets the portrait camera height to 0.2.
                fields[3].Value = 20;
                Assert.Equal(0.2f, portrait.Layout.Camera.Height, 3);
                // Layer 0 is the capture, so the fields and the drag act on Content; 50/50 makes
                // it 0 0 0.5 0.5.
                StandIn.Field<ComboBox>(editor, "layer").SelectedIndex = 0;
                fields[2].Value = 50; fields[3].Value = 50;
                RectangleAt(portrait, out int x, out int y);
                Mouse(portrait, "OnMouseDown", x, y);
                // Dragging 1000 pixels past the corner stops at X and Y of 0.5, since the width is
                // 0.5.
                Mouse(portrait, "OnMouseMove", x + 1000, y + 1000);
                Mouse(portrait, "OnMouseUp", x + 1000, y + 1000);
                Assert.Equal("0.5 0.5 0.5 0.5", Box(portrait.Layout.Content));
                // Shift+Left moves X by 0.05 (0.5 to 0.45), and Up moves Y by 0.005 (0.5 to
                // 0.495).
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(portrait, new object[] { new KeyEventArgs(Keys.Left | Keys.Shift) });
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(portrait, new object[] { new KeyEventArgs(Keys.Up) });
                Assert.Equal("0.45 0.495 0.5 0.5", Box(portrait.Layout.Content));
                Assert.Equal(45m, fields[0].Value);
            }, "Save layout");
            // After "Save layout", both views keep their edits, including the portrait camera
            // height of 0.2.
            SceneDefinition edited = form.ReadProfile().Scenes[0];
            Assert.Equal("0.74 0.66 0.24 0.32 0 0 1 1", Box(edited.Wide.Camera) + " " + Box(edited.Wide.Content));
            Assert.Equal("0.45 0.495 0.5 0.5 0.74 0.66 0.24 0.2", Box(edited.Portrait.Content) + " " + Box(edited.Portrait.Camera));
        }

        /// <summary>
        /// A point inside the selected box of the canvas, away from its handles.
        /// </summary>
        static void RectangleAt(LayoutCanvas canvas, out int x, out int y)
        {
            // Gets the pixel rectangle of the selected placement through the canvas's private Box
            // method.
            var box = (System.Drawing.RectangleF)typeof(LayoutCanvas).GetMethod("Box", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas, new object[] { canvas.Placement });
            x = (int)(box.X + box.Width / 3); y = (int)(box.Y + box.Height / 3);
        }
    }
}
