/*
 * Provides an interactive editor for where a capture area and a camera area sit on the output
 * canvas. Both areas are stored in Layout as fractions of the canvas. Stage fits the canvas aspect
 * into the control, and Box maps a fraction-based placement onto it. Painting draws the background
 * photo cropped to fill, a quarter grid and both boxes. Mouse drags move or resize the selected
 * box, and arrow keys nudge it. Every edit goes through SetPlacement, which writes to Layout,
 * repaints and raises PlacementChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrinoZo
{
    /// <summary>
    /// Both placements are edited in place on the shared CanvasLayout, so other views of the same
    /// layout see each change.
    /// </summary>
    internal sealed class LayoutCanvas : Control
    {
        internal readonly CanvasLayout Layout;
        private readonly SceneDefinition scene;
        private Bitmap photo;
        private string photoError;
        /// <summary>
        /// 0 selects Layout.Content and 1 selects Layout.Camera; the SelectedLayer setter maps any
        /// other value to 0.
        /// </summary>
        private int selectedLayer;
        private bool dragging;
        /// <summary>
        /// Each is -1, 0 or 1 for the left/top edge, no edge, or the right/bottom edge; both being
        /// 0 means a move drag.
        /// </summary>
        private int horizontalHandle, verticalHandle;
        private Point mouseStart;
        /// <summary>
        /// Snapshot taken at mouse-down, so each move applies the total offset from the press
        /// instead of adding up small steps.
        /// </summary>
        private SourcePlacement dragStart;
        internal event EventHandler PlacementChanged;
        internal int SelectedLayer
        {
            get { return selectedLayer; }
            set { selectedLayer = value == 1 ? 1 : 0; Invalidate(); }
        }

        internal SourcePlacement Placement
        {
            get { return selectedLayer == 1 ? Layout.Camera : Layout.Content; }
        }

        /// <summary>
        /// When false, the camera box is neither drawn nor hit-tested for clicks or handles.
        /// </summary>
        internal bool ShowCamera = true;
        internal LayoutCanvas(CanvasLayout layout, SceneDefinition value)
        {
            Layout = layout; scene = value; DoubleBuffered = true; TabStop = true;
            BackColor = Color.FromArgb(13, 18, 27);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            AccessibleName = "Scene placement canvas";
            AccessibleDescription = "Select Capture or Camera in the inspector for numeric placement. Arrow keys move the selected area.";
            ReloadPhoto();
        }
        /// <summary>
        /// Writes to whichever layer is selected, so SelectedLayer must already point at the box
        /// being edited.
        /// </summary>
        internal void SetPlacement(SourcePlacement placement)
        { if (selectedLayer == 1) Layout.Camera = placement; else Layout.Content = placement; Invalidate(); if (PlacementChanged != null) PlacementChanged(this, EventArgs.Empty); }
        internal void ReloadPhoto()
        {
            // Frees the previous scaled copy before loading, so reloading a path or clearing it
            // never leaks a bitmap.
            if (photo != null) { photo.Dispose(); photo = null; }
            photoError = null;
            // A blank path leaves photo null and the stage shows its plain fill.
            if (!string.IsNullOrWhiteSpace(Layout.BackgroundPath))
            {
                // Any failure to load or scale leaves photo null and sets photoError, which
                // OnPaint shows in place of the instruction text.
                try
                {
                    using (Bitmap loaded = BackgroundAsset.LoadBitmap(Layout.BackgroundPath))
                    {
                        // Shrinks so the longer side is at most 1600 px and never enlarges: a
                        // 4000x3000 image gets scale 0.4 and becomes 1600x1200, while an 800x600
                        // image keeps scale 1.
                        float scale = Math.Min(1, 1600f / Math.Max(loaded.Width, loaded.Height));
                        photo = new Bitmap(Math.Max(1, (int)(loaded.Width * scale)), Math.Max(1, (int)(loaded.Height * scale)));
                        using (Graphics drawing = Graphics.FromImage(photo)) { drawing.InterpolationMode = InterpolationMode.HighQualityBicubic; drawing.DrawImage(loaded, 0, 0, photo.Width, photo.Height); }
                    }
                }
                catch { photoError = "Background unavailable — choose it again or remove it."; }
            }
            Invalidate();
        }
        /// <summary>
        /// Recomputed from ClientSize on every use, so hit-testing and drawing always agree after a
        /// resize. For a 800x600 client and a 1280x720 layout, the available area is 752x508 and
        /// the scale is min(0.5875, 0.7056). That gives a 752x423 stage at (24, 78.5), shifted up
        /// 10 px to leave room for the footer text.
        /// </summary>
        private RectangleF Stage
        {
            get
            {
                float margin = 24;
                float availableWidth = Math.Max(1, ClientSize.Width - margin * 2);
                float availableHeight = Math.Max(1, ClientSize.Height - 92);
                float scale = Math.Min(availableWidth / Math.Max(1, Layout.Width), availableHeight / Math.Max(1, Layout.Height));
                float width = Layout.Width * scale, height = Layout.Height * scale;
                return new RectangleF((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2 - 10, width, height);
            }
        }
        /// <summary>
        /// Converts fractions to pixels: X 0.25 on that 752-px stage starts 188 px right of its
        /// left edge.
        /// </summary>
        private RectangleF Box(SourcePlacement placement)
        {
            RectangleF stage = Stage;
            return new RectangleF(stage.X + placement.X * stage.Width, stage.Y + placement.Y * stage.Height, placement.Width * stage.Width, placement.Height * stage.Height);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF stage = Stage;
            using (SolidBrush background = new SolidBrush(Color.FromArgb(27, 38, 52))) g.FillRectangle(background, stage);
            if (photo != null)
            {
                // Crops the photo's centre to the stage aspect so it fills without distortion. A
                // 1600x900 photo on a 1.6 stage uses a 1440-wide source strip starting at X 80.
                float boxAspect = stage.Width / stage.Height;
                RectangleF source = new RectangleF(0, 0, photo.Width, photo.Height);
                if ((float)photo.Width / photo.Height > boxAspect) { source.Width = photo.Height * boxAspect; source.X = (photo.Width - source.Width) / 2; }
                else { source.Height = photo.Width / boxAspect; source.Y = (photo.Height - source.Height) / 2; }
                g.DrawImage(photo, stage, source, GraphicsUnit.Pixel);
            }
            // Draws three vertical and three horizontal lines at quarter positions.
            using (Pen grid = new Pen(Color.FromArgb(45, 255, 255, 255)))
                for (int part = 1; part < 4; part++)
                {
                    g.DrawLine(grid, stage.X + stage.Width * part / 4, stage.Top, stage.X + stage.Width * part / 4, stage.Bottom);
                    g.DrawLine(grid, stage.Left, stage.Y + stage.Height * part / 4, stage.Right, stage.Y + stage.Height * part / 4);
                }
            DrawBox(g, Layout.Content, "CAPTURE FIT BOX", string.IsNullOrWhiteSpace(scene.CaptureName) ? "No capture selected · optional" : scene.CaptureName, Color.FromArgb(54, 203, 184), selectedLayer == 0);
            // A camera placement with zero width or height counts as unset and is not drawn.
            if (ShowCamera && Layout.Camera.Width > 0 && Layout.Camera.Height > 0)
                DrawBox(g, Layout.Camera, scene.CameraEnabled ? "CAMERA FIT BOX" : "CAMERA GUIDE · OFF", "Optional camera placement", scene.CameraEnabled ? Color.FromArgb(161, 137, 245) : Color.FromArgb(150, 157, 179), selectedLayer == 1);
            using (Pen border = new Pen(Color.FromArgb(95, 119, 151))) g.DrawRectangle(border, stage.X, stage.Y, stage.Width, stage.Height);
            string instruction = photoError ?? "LAYOUT PREVIEW · drag to move · drag a handle to resize";
            TextRenderer.DrawText(g, instruction, Font, new Rectangle(10, ClientSize.Height - 45, ClientSize.Width - 20, 38), photoError == null ? Color.FromArgb(155, 173, 196) : Color.FromArgb(255, 184, 122), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
        private void DrawBox(Graphics g, SourcePlacement placement, string title, string detail, Color color, bool selected)
        {
            // Skips boxes under one pixel, which would otherwise draw degenerate shapes.
            RectangleF box = Box(placement); if (box.Width < 1 || box.Height < 1) return;
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(selected ? 92 : 60, color))) g.FillRectangle(fill, box);
            using (Pen outline = new Pen(color, selected ? 2 : 1)) { if (!selected) outline.DashStyle = DashStyle.Dash; g.DrawRectangle(outline, box.X, box.Y, box.Width, box.Height); }
            // Text is inset 7 px, and the detail line is added only when the inset area is taller
            // than 50 px.
            Rectangle text = Rectangle.Round(box); text.Inflate(-7, -7);
            if (text.Width > 10 && text.Height > 12)
                TextRenderer.DrawText(g, title + (text.Height > 50 ? "\n" + detail : ""), Font, text, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if (selected) using (SolidBrush handle = new SolidBrush(color)) foreach (PointF point in Handles(box)) g.FillRectangle(handle, point.X - 4, point.Y - 4, 8, 8);
        }
        /// <summary>
        /// Returns the corners and edge midpoints clockwise from top-left; OnMouseDown relies on
        /// this order to index handleX and handleY.
        /// </summary>
        private static PointF[] Handles(RectangleF box)
        {
            return new[] { new PointF(box.Left, box.Top), new PointF(box.Left + box.Width / 2, box.Top), new PointF(box.Right, box.Top), new PointF(box.Right, box.Top + box.Height / 2), new PointF(box.Right, box.Bottom), new PointF(box.Left + box.Width / 2, box.Bottom), new PointF(box.Left, box.Bottom), new PointF(box.Left, box.Top + box.Height / 2) };
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button starts a drag; Focus lets the arrow keys reach this control
            // afterwards.
            base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus();
            horizontalHandle = verticalHandle = 0;
            RectangleF selected = Box(Placement);
            PointF[] points = Handles(selected);
            // Per-handle direction for the same index in Handles, e.g. index 2 (top-right) is X 1,
            // Y -1.
            int[] handleX = { -1, 0, 1, 1, 1, 0, -1, -1 };
            int[] handleY = { -1, -1, -1, 0, 1, 1, 1, 0 };
            bool foundHandle = false;
            for (int i = 0; i < points.Length; i++)
            {
                // Only the selected box's handles are tested, within 7 px; the first match in
                // handle order wins.
                if (selectedLayer == 0 || ShowCamera)
                {
                    if (Math.Abs(e.X - points[i].X) <= 7 && Math.Abs(e.Y - points[i].Y) <= 7)
                    {
                        horizontalHandle = handleX[i];
                        verticalHandle = handleY[i];
                        foundHandle = true;
                        break;
                    }
                }
            }
            if (!foundHandle)
            {
                // The camera box is checked first, so it wins where the two boxes overlap. A click
                // outside both returns without starting a drag.
                if (ShowCamera && Box(Layout.Camera).Contains(e.Location)) selectedLayer = 1;
                else if (Box(Layout.Content).Contains(e.Location)) selectedLayer = 0;
                else return;
            }
            // Capturing the mouse keeps move events flowing when the pointer leaves the control
            // mid-drag.
            dragStart = Placement.Clone(); mouseStart = e.Location; dragging = true; Capture = true; Invalidate();
            if (PlacementChanged != null) PlacementChanged(this, EventArgs.Empty);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e); if (!dragging) return;
            RectangleF stage = Stage;
            // Pixel offset becomes a stage fraction: 75 px on a 752-px stage is about 0.0997.
            float deltaX = (e.X - mouseStart.X) / stage.Width;
            float deltaY = (e.Y - mouseStart.Y) / stage.Height;
            SourcePlacement next = dragStart.Clone();
            if (horizontalHandle == 0 && verticalHandle == 0)
            {
                // A move keeps the size and clamps the origin so the box stays inside the canvas.
                next.X = Clamp(next.X + deltaX, 0f, 1f - next.Width);
                next.Y = Clamp(next.Y + deltaY, 0f, 1f - next.Height);
            }
            else
            {
                // Dragging the left or top edge moves the origin and keeps the opposite edge
                // fixed, with a minimum size of 0.01. With X 0.2 and width 0.3, the right edge is
                // at 0.5; dragging -0.3 clamps X to 0 and sets the width to 0.5.
                float right = next.X + next.Width, bottom = next.Y + next.Height;
                if (horizontalHandle < 0) { next.X = Clamp(next.X + deltaX, 0f, Math.Max(0f, right - .01f)); next.Width = right - next.X; }
                if (horizontalHandle > 0) next.Width = Clamp(next.Width + deltaX, .01f, 1f - next.X);
                if (verticalHandle < 0) { next.Y = Clamp(next.Y + deltaY, 0f, Math.Max(0f, bottom - .01f)); next.Height = bottom - next.Y; }
                if (verticalHandle > 0) next.Height = Clamp(next.Height + deltaY, .01f, 1f - next.Y);
            }
            SetPlacement(next);
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
        /// <summary>
        /// Losing capture any other way also ends the drag, so a later move cannot resume a stale
        /// one.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragging = false; }
        /// <summary>
        /// Marks the arrow keys as input keys so they reach OnKeyDown instead of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Shift nudges by 5% of the canvas, otherwise by 0.5%.
            base.OnKeyDown(e); float step = e.Shift ? .05f : .005f;
            SourcePlacement next = Placement.Clone();
            // Any other key returns before the placement changes or the event is raised.
            if (e.KeyCode == Keys.Left) next.X -= step; else if (e.KeyCode == Keys.Right) next.X += step;
            else if (e.KeyCode == Keys.Up) next.Y -= step; else if (e.KeyCode == Keys.Down) next.Y += step; else return;
            next.X = Clamp(next.X, 0f, 1f - next.Width);
            next.Y = Clamp(next.Y, 0f, 1f - next.Height);
            SetPlacement(next); e.Handled = true; e.SuppressKeyPress = true;
        }
        /// <summary>
        /// The outer Max(0) keeps the result non-negative even when max is below min. For a width
        /// of 1.2, max is -0.2, and the result is 0.
        /// </summary>
        private static float Clamp(float value, float min, float max) { return Math.Max(0, Math.Min(max, Math.Max(min, value))); }
        protected override void Dispose(bool disposing) { if (disposing && photo != null) { photo.Dispose(); photo = null; } base.Dispose(disposing); }
    }
}
