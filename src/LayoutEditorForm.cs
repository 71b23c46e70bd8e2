/*
 * Runs a modal dialog that edits a private copy of a scene's landscape and portrait layouts, with
 * one tab and canvas per view and a shared sidebar inspector. Edits flow both ways. A canvas
 * raising PlacementChanged calls RefreshInspector, which copies the selected box's fractions into
 * the percent spinners. A spinner change calls ReadGeometry, which clamps the values and pushes
 * them back to the current canvas. The synchronizing flag is set only while RefreshInspector
 * writes to the controls, so those writes are not treated as user edits. Save validates the whole
 * scene and closes with OK, and the caller then reads EditedScene.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrinoZo {
internal sealed class LayoutEditorForm : Form {
    /// <summary>
    /// Working copy cloned from the caller's scene; both canvases are built on its Wide and
    /// Portrait layouts, so every edit lands here and the caller's object is untouched.
    /// </summary>
    private readonly SceneDefinition scene;
    private readonly TabControl tabs = new TabControl();
    private readonly LayoutCanvas wide;
    private readonly LayoutCanvas portrait;
    private readonly ComboBox layer = new ComboBox();
    /// <summary>
    /// Spinners in the order Left, Top, Width, Height; this order must match the values array in
    /// RefreshInspector and the fields read in ReadGeometry.
    /// </summary>
    private readonly NumericUpDown[] geometry = new NumericUpDown[4];
    private readonly Label photoName = new Label();
    private readonly Label context = new Label();
    private readonly Label cameraState = new Label();
    private readonly CheckBox showCamera = new CheckBox();
    /// <summary>
    /// True only inside RefreshInspector; the layer, camera-guide and spinner handlers check it so
    /// that programmatic control updates do not write back to the canvas.
    /// </summary>
    private bool synchronizing;
    private static readonly Color PanelColor = Color.FromArgb(26, 33, 45);

    /// <summary>
    /// Each read returns a new clone, so callers cannot change the editor's working copy through
    /// it.
    /// </summary>
    internal SceneDefinition EditedScene { get { return scene.Clone(); } }
    /// <summary>
    /// Tab index 1 is portrait; any other index, including -1 when nothing is selected, picks the
    /// landscape canvas.
    /// </summary>
    private LayoutCanvas Current { get { return tabs.SelectedIndex == 1 ? portrait : wide; } }

    internal LayoutEditorForm(SceneDefinition source) {
        scene = source.Clone();
        // Missing layouts are filled in before the canvases are built: landscape takes
        // CanvasLayout defaults and portrait is sized 720 × 1280.
        if (scene.Wide == null) scene.Wide = new CanvasLayout();
        if (scene.Portrait == null) scene.Portrait = new CanvasLayout { Width = 720, Height = 1280 };
        // Repaired before AddCanvas runs, so neither canvas starts with a null or rejected
        // placement.
        RepairPlacement(scene.Wide);
        RepairPlacement(scene.Portrait);

        Text = "Layout editor — " + scene.Name;
        ClientSize = new Size(1080, 710);
        MinimumSize = new Size(870, 650);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(17, 23, 33);
        ForeColor = Color.FromArgb(230, 236, 245);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ShowInTaskbar = false;

        var top = new Panel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(18, 10, 18, 8) };
        top.Controls.Add(new Label { Text = "Arrange your scene", Dock = DockStyle.Top, Height = 28,
            Font = new Font(Font.FontFamily, 16F, FontStyle.Bold) });
        top.Controls.Add(new Label { Text = "Layout preview only. Drag a box or its handles; no camera or screen capture is opened here.",
            Dock = DockStyle.Bottom, Height = 23, ForeColor = Color.FromArgb(171, 185, 207) });
        Controls.Add(top);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 8), BackColor = PanelColor };
        var save = Button("Save layout", 125);
        save.BackColor = Color.FromArgb(52, 210, 176);
        save.ForeColor = Color.FromArgb(12, 35, 33);
        save.Click += delegate { Save(); };
        var cancel = Button("Cancel", 95);
        cancel.DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(save);
        bottom.Controls.Add(cancel);
        Controls.Add(bottom);
        AcceptButton = save;
        CancelButton = cancel;

        var workspace = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 12) };
        Controls.Add(workspace);
        // Docking is laid out in reverse z-order, so bringing the fill panel to the front makes it
        // take only the space left by the top and bottom panels.
        workspace.BringToFront();

        var sidebar = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 283, AutoScroll = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14, 10, 0, 10), BackColor = PanelColor };
        workspace.Controls.Add(sidebar);
        tabs.Dock = DockStyle.Fill;
        tabs.Padding = new Point(16, 8);
        workspace.Controls.Add(tabs);
        // Same ordering trick: the tabs fill whatever the right-docked sidebar leaves.
        tabs.BringToFront();
        wide = AddCanvas("Landscape", scene.Wide);
        portrait = AddCanvas("Portrait · TikTok", scene.Portrait);
        tabs.SelectedIndexChanged += delegate { RefreshInspector(); };

        sidebar.Controls.Add(Label("POSITION & SIZE", 24, true));
        layer.DropDownStyle = ComboBoxStyle.DropDownList;
        layer.FlatStyle = FlatStyle.Flat;
        layer.Width = 248;
        layer.ForeColor = Color.Black;
        layer.BackColor = Color.White;
        layer.Items.AddRange(new object[] { "Capture fit box", "Camera fit box" });
        layer.SelectedIndex = 0;
        // Index 0 is the capture box and 1 the camera box; the choice is stored on the current
        // canvas, then the inspector reloads that layer's placement.
        layer.SelectedIndexChanged += delegate { if (!synchronizing) { Current.SelectedLayer = layer.SelectedIndex; RefreshInspector(); } };
        sidebar.Controls.Add(layer);

        context.Width = 246;
        context.Height = 43;
        context.Margin = new Padding(0, 9, 0, 3);
        context.ForeColor = Color.FromArgb(171, 185, 207);
        sidebar.Controls.Add(context);

        var grid = new TableLayoutPanel { Width = 248, Height = 140, ColumnCount = 2, RowCount = 4,
            Margin = new Padding(0, 0, 0, 5) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        string[] labels = { "Left (%)", "Top (%)", "Width (%)", "Height (%)" };
        for (int i = 0; i < 4; i++) {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i);
            // Spinners show percentages from 0 to 100 in 0.5 steps, while placements hold
            // fractions from 0 to 1.
            geometry[i] = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 1, Increment = 0.5m,
                Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.White, AccessibleName = labels[i] };
            // Any single spinner change rebuilds the whole placement from all four spinners.
            geometry[i].ValueChanged += delegate { ReadGeometry(); };
            grid.Controls.Add(geometry[i], 1, i);
        }
        sidebar.Controls.Add(grid);
        var reset = Button("Fill canvas", 248);
        // Resets whichever layer is selected on the current canvas to a default placement.
        reset.Click += delegate { Current.SetPlacement(new SourcePlacement()); };
        sidebar.Controls.Add(reset);
        var pip = Button("Bottom-right camera", 248);
        pip.Click += delegate {
            // Selects the camera layer and turns its guide on before placing it; right and bottom
            // edges land at 0.74 + 0.24 and 0.66 + 0.32, both 0.98, leaving a 2% margin.
            Current.SelectedLayer = 1;
            Current.ShowCamera = true;
            Current.SetPlacement(new SourcePlacement { X = .74F, Y = .66F, Width = .24F, Height = .32F });
            RefreshInspector();
        };
        sidebar.Controls.Add(pip);
        showCamera.Text = "Show camera guide";
        showCamera.Width = 248;
        showCamera.Height = 28;
        showCamera.Checked = true;
        showCamera.CheckedChanged += delegate { if (!synchronizing) { Current.ShowCamera = showCamera.Checked; Current.Invalidate(); } };
        sidebar.Controls.Add(showCamera);
        cameraState.Width = 248;
        cameraState.Height = 43;
        cameraState.ForeColor = Color.FromArgb(171, 185, 207);
        sidebar.Controls.Add(cameraState);

        sidebar.Controls.Add(Label("BACKGROUND PHOTO", 26, true));
        photoName.Width = 248;
        photoName.Height = 36;
        photoName.AutoEllipsis = true;
        sidebar.Controls.Add(photoName);
        var choose = Button("Choose PNG or JPEG…", 248);
        choose.Click += delegate { ChoosePhoto(); };
        sidebar.Controls.Add(choose);
        var removePhoto = Button("Remove photo", 248);
        // An empty path counts as no photo, because RefreshInspector tests it with
        // IsNullOrWhiteSpace.
        removePhoto.Click += delegate { Current.Layout.BackgroundPath = ""; Current.ReloadPhoto(); RefreshInspector(); };
        sidebar.Controls.Add(removePhoto);
        var inset = Button("Inset capture over photo", 248);
        inset.Click += delegate {
            Current.SelectedLayer = 0;
            // Leaves 5% on each side (0.05 + 0.9 = 0.95) and 12% above and below (0.12 + 0.76 =
            // 0.88).
            Current.SetPlacement(new SourcePlacement { X = .05F, Y = .12F, Width = .9F, Height = .76F });
        };
        sidebar.Controls.Add(inset);
        var copy = Button("Copy placement from other view", 248);
        copy.Click += delegate {
            // Copies from whichever view is not shown; placements are cloned so the two views stay
            // independent, and the background path and canvas size are not copied.
            CanvasLayout from = Current == wide ? portrait.Layout : wide.Layout;
            Current.Layout.Content = from.Content.Clone();
            Current.Layout.Camera = from.Camera.Clone();
            RefreshInspector();
            Current.Invalidate();
        };
        sidebar.Controls.Add(copy);
        sidebar.Controls.Add(Label("Photos fill the canvas with a centered crop. Sources fit inside their boxes. "
            + "Arrow keys nudge the selected box; Shift moves faster.", 67, false));
        // Refreshes again once visible and focuses the canvas so arrow keys reach it.
        Shown += delegate { RefreshInspector(); Current.Focus(); };
        RefreshInspector();
    }

    private static void RepairPlacement(CanvasLayout layout) {
        // Content and camera are checked with different IsValid arguments; a null or rejected
        // placement is replaced, the camera one by the default from a fresh CanvasLayout.
        if (layout.Content == null || !layout.Content.IsValid(false)) layout.Content = new SourcePlacement();
        if (layout.Camera == null || !layout.Camera.IsValid(true)) layout.Camera = new CanvasLayout().Camera;
    }

    private LayoutCanvas AddCanvas(string name, CanvasLayout layout) {
        var page = new TabPage(name) { BackColor = BackColor, Padding = new Padding(8) };
        var canvas = new LayoutCanvas(layout, scene) { Dock = DockStyle.Fill };
        canvas.PlacementChanged += delegate { RefreshInspector(); };
        page.Controls.Add(canvas);
        tabs.TabPages.Add(page);
        return canvas;
    }

    private static Button Button(string text, int width) {
        return new Button { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(43, 55, 73), ForeColor = Color.White, Margin = new Padding(0, 3, 6, 3), UseVisualStyleBackColor = false };
    }

    private static Label Label(string text, int height, bool bold) {
        return new Label { Text = text, Width = 248, Height = height, Margin = new Padding(0, 9, 0, 2),
            Font = new Font("Segoe UI", 9F, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = Color.FromArgb(175, 190, 211) };
    }

    private void RefreshInspector() {
        // Returns early until both canvases are assigned, since Current dereferences whichever one
        // the tab index selects.
        if (wide == null || portrait == null) return;
        synchronizing = true;
        try {
            SourcePlacement p = Current.Placement;
            layer.SelectedIndex = Current.SelectedLayer;
            float[] values = { p.X, p.Y, p.Width, p.Height };
            for (int i = 0; i < 4; i++)
                geometry[i].Value = Math.Max(0, Math.Min(100, (decimal)values[i] * 100m));
            context.Text = Current.Layout.Width + " × " + Current.Layout.Height + " canvas\nCoordinates follow the output size.";
            photoName.Text = string.IsNullOrWhiteSpace(Current.Layout.BackgroundPath) ? "No photo · dark background" : Path.GetFileName(Current.Layout.BackgroundPath);
            showCamera.Checked = Current.ShowCamera;
            // Reports only the scene-wide camera flag, so the text is the same on both tabs.
            cameraState.Text = scene.CameraEnabled ? "Camera enabled in this scene. This editor only shows its placement." : "Camera is OFF. This guide does not enable or open it.";
        } finally { synchronizing = false; }
    }

    private void ReadGeometry() {
        if (synchronizing || wide == null || portrait == null) return;
        SourcePlacement p = new SourcePlacement {
            X = (float)geometry[0].Value / 100F, Y = (float)geometry[1].Value / 100F,
            Width = (float)geometry[2].Value / 100F, Height = (float)geometry[3].Value / 100F
        };
        // The capture box keeps at least 0.1% width and height; the camera box may shrink to zero.
        float minimum = Current.SelectedLayer == 0 ? .001F : 0F;
        p.Width = Math.Max(minimum, p.Width);
        p.Height = Math.Max(minimum, p.Height);
        // Pulls the origin back so the box stays inside the canvas: Left 80 with Width 30 gives X
        // = min(0.8, 0.7) = 0.7.
        p.X = Math.Min(p.X, 1F - p.Width);
        p.Y = Math.Min(p.Y, 1F - p.Height);
        Current.SetPlacement(p);
    }

    private void ChoosePhoto() {
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "Choose a background for this view";
            dialog.Filter = "PNG and JPEG images|*.png;*.jpg;*.jpeg";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A non-null result is a message for the user; the path is stored, made absolute, only
            // when Validate returns null.
            string error = BackgroundAsset.Validate(dialog.FileName, true);
            if (error != null) {
                MessageBox.Show(this, error, "Background photo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Current.Layout.BackgroundPath = Path.GetFullPath(dialog.FileName);
            Current.ReloadPhoto();
            RefreshInspector();
        }
    }

    private void Save() {
        // Validates the whole scene, both views included; any problem keeps the dialog open and
        // lists each problem on its own line.
        List<string> problems = scene.Validate(true);
        if (problems.Count > 0) {
            MessageBox.Show(this, string.Join(Environment.NewLine, problems.ToArray()), "Review this layout", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Setting DialogResult marks success for the caller; Cancel closes through its own
        // DialogResult without this check.
        DialogResult = DialogResult.OK;
        Close();
    }
}
}
