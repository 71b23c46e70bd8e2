/*
 * Hosts a native GPU preview display inside this panel's window handle. Start creates the display
 * at the client size and registers Render as its draw callback. Render fits the canvas into the
 * surface by pushing viewport, projection and matrix state, drawing the main texture, then
 * restoring that state. While no display exists, OnPaint draws a placeholder. Stop tears down in
 * reverse order and runs on handle destruction and disposal. The render callback updates the frame
 * count and the last error, hence Interlocked and volatile.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BrinoZo
{
    public sealed class PreviewSurface : Panel
    {
        private IntPtr display;
        private volatile string lastError = "";
        /// <summary>
        /// Kept in a field so the same delegate instance is passed to add and remove and stays
        /// reachable while native code holds it.
        /// </summary>
        private readonly PreviewNative.DrawCallback draw;
        private int canvasWidth;
        private int canvasHeight;
        private long frames;
        public bool IsRunning { get { return display != IntPtr.Zero; } }
        public long RenderedFrames { get { return Interlocked.Read(ref frames); } }
        public string LastError { get { return lastError; } }

        public PreviewSurface()
        {
            BackColor = Color.FromArgb(12, 17, 25);
            ForeColor = Color.FromArgb(146, 164, 184);
            // Opaque with AllPaintingInWmPaint skips the background erase, so WinForms does not
            // paint over the native output.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            draw = Render;
        }

        public void Start(int width, int height)
        {
            if (InvokeRequired) throw new InvalidOperationException("Start preview from the application UI thread.");
            // Calling Start again while running does nothing; size and frame count are only reset
            // on a fresh start.
            if (IsRunning) return;
            if (width <= 0 || height <= 0) throw new ArgumentException("Preview needs a valid canvas size.");
            if (!PreviewNative.obs_initialized()) throw new InvalidOperationException("Prepare the media engine before enabling preview.");
            canvasWidth = width; canvasHeight = height; lastError = "";
            Interlocked.Exchange(ref frames, 0);
            PreviewNative.InitData init = new PreviewNative.InitData();
            init.hwnd = Handle;
            // A zero-sized client still yields a 1x1 display.
            init.cx = (uint)Math.Max(1, ClientSize.Width);
            init.cy = (uint)Math.Max(1, ClientSize.Height);
            init.num_backbuffers = 2;
            init.format = 3;
            display = PreviewNative.obs_display_create(ref init, 0xFF19110Cu);
            if (display == IntPtr.Zero) throw new InvalidOperationException("GPU preview could not start. Capture can continue with preview off.");
            PreviewNative.obs_display_add_draw_callback(display, draw, IntPtr.Zero);
            PreviewNative.obs_display_set_enabled(display, true);
        }

        public void Stop()
        {
            // Safe to call repeatedly. Rendering is disabled and the callback removed before the
            // display is destroyed.
            if (display == IntPtr.Zero) return;
            PreviewNative.obs_display_set_enabled(display, false);
            PreviewNative.obs_display_remove_draw_callback(display, draw, IntPtr.Zero);
            PreviewNative.obs_display_destroy(display);
            display = IntPtr.Zero;
            // Repaints so the placeholder replaces the last native frame.
            if (!IsDisposed) Invalidate();
        }

        private void Render(IntPtr data, uint surfaceWidth, uint surfaceHeight)
        {
            // Guards the divisions below against a zero canvas or surface.
            if (canvasWidth == 0 || canvasHeight == 0 || surfaceWidth == 0 || surfaceHeight == 0) return;
            try
            {
                // Letterboxes the canvas. A 1000x700 surface with a 1280x720 canvas gives scale
                // 0.78125 and a 1000x563 view, centred 68 px from the top.
                double scale = Math.Min(surfaceWidth / (double)canvasWidth, surfaceHeight / (double)canvasHeight);
                int viewWidth = Math.Max(1, (int)Math.Round(canvasWidth * scale));
                int viewHeight = Math.Max(1, (int)Math.Round(canvasHeight * scale));
                PreviewNative.gs_viewport_push();
                PreviewNative.gs_projection_push();
                PreviewNative.gs_matrix_push();
                try
                {
                    PreviewNative.gs_matrix_identity();
                    PreviewNative.gs_set_viewport(((int)surfaceWidth - viewWidth)/2,
                                                  ((int)surfaceHeight-viewHeight)/2,viewWidth,viewHeight);
                    // Maps canvas pixel coordinates onto the centred viewport.
                    PreviewNative.gs_ortho(0,canvasWidth,0,canvasHeight,-100,100);
                    PreviewNative.obs_render_main_texture();
                    Interlocked.Increment(ref frames);
                }
                finally
                {
                    // Pops in reverse push order inside finally, so graphics state is restored
                    // even if drawing throws.
                    PreviewNative.gs_matrix_pop();
                    PreviewNative.gs_projection_pop();
                    PreviewNative.gs_viewport_pop();
                }
            }
            catch (Exception error)
            {
                // Only the exception type is recorded; the error is not rethrown into the native
                // caller.
                lastError = "Preview unavailable: " + error.GetType().Name;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Keeps the native swap surface matching the panel's size.
            if (display != IntPtr.Zero) PreviewNative.obs_display_resize(display, (uint)Math.Max(1, ClientSize.Width), (uint)Math.Max(1, ClientSize.Height));
            else Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // While the display is active the native output owns the window, so nothing is painted
            // here.
            if (display != IntPtr.Zero) return;
            e.Graphics.Clear(BackColor);
            using (Pen line = new Pen(Color.FromArgb(46,60,77))) e.Graphics.DrawRectangle(line,1,1,Math.Max(1,Width-3),Math.Max(1,Height-3));
            TextRenderer.DrawText(e.Graphics,
                "PREVIEW OFF\nEnable it to check your picture.\nSwitch it off to save GPU work.",
                Font,ClientRectangle,ForeColor,TextFormatFlags.HorizontalCenter|
                TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
        }
        protected override void OnHandleDestroyed(EventArgs e) { Stop(); base.OnHandleDestroyed(e); }
        protected override void Dispose(bool disposing) { if (disposing) Stop(); base.Dispose(disposing); }
    }
}
