/*
 * Holds scenes as plain data: each SceneDefinition names a capture source and an optional camera
 * and carries a landscape and a portrait CanvasLayout, which place the capture and camera with
 * SourcePlacement fractions of the canvas. ToRectangle turns those fractions into pixel rectangles
 * for a given canvas size. SceneDefinition.Validate collects every problem into a list instead of
 * stopping at the first, checking text fields, canvas sizes, placements and, through
 * BackgroundAsset, the background path. BackgroundAsset.LoadBitmap decodes an image only after the
 * path passes the same syntax check, then enforces file size, content format and pixel limits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace BrinoZo
{
    // Serializable scene/canvas data. Relative coordinates mean a saved scene
    // can be bound to different window sizes and media dimensions.
    public sealed class SourcePlacement
    {
        /// <summary>
        /// X and Y give the top-left corner and Width and Height the size, all as fractions of the
        /// canvas size.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        /// <summary>
        /// By default a placement covers the whole canvas.
        /// </summary>
        public SourcePlacement() { Width = Height = 1.0f; }
        public SourcePlacement Clone()
        {
            return new SourcePlacement { X = X, Y = Y, Width = Width, Height = Height };
        }
        /// <summary>
        /// Example: X .74, Y .66, Width .24, Height .32 on 1280x720 gives left 947, top 475, right
        /// round(1254.4) = 1254 and bottom round(705.6) = 706, which is the rectangle (947, 475,
        /// 307, 231). Throws if the canvas size is not positive or the placement fails
        /// IsValid(true).
        /// </summary>
        public Rectangle ToRectangle(int canvasWidth, int canvasHeight)
        {
            if (canvasWidth <= 0 || canvasHeight <= 0 || !IsValid(true))
                throw new ArgumentException("Invalid canvas or source placement.");

            // A visible side is clamped so it starts at or before the last pixel, and the Math.Max
            // below gives it at least one pixel even when rounding collapses it. A zero-sized side
            // may start at the far edge and gets zero length.
            int left = Math.Min(Width > 0 ? canvasWidth - 1 : canvasWidth, (int)Math.Round(X * canvasWidth));
            int top = Math.Min(Height > 0 ? canvasHeight - 1 : canvasHeight, (int)Math.Round(Y * canvasHeight));
            int right = Math.Min(canvasWidth, (int)Math.Round((X + Width) * canvasWidth));
            int bottom = Math.Min(canvasHeight, (int)Math.Round((Y + Height) * canvasHeight));
            return new Rectangle(left, top,
                Width > 0 ? Math.Max(1, right - left) : 0,
                Height > 0 ? Math.Max(1, bottom - top) : 0);
        }
        /// <summary>
        /// All four values must be finite and lie in 0 to 1, and the far edges may exceed 1 by only
        /// 0.00001 to absorb float rounding. Example: X .5 with Width .5 passes, and X .6 with
        /// Width .5 fails. A side with non-zero size must start below 1, and allowHidden false
        /// additionally requires both sizes to be positive.
        /// </summary>
        public bool IsValid(bool allowHidden)
        {
            return Finite(X) && Finite(Y) && Finite(Width) && Finite(Height)
                && X >= 0 && Y >= 0 && Width >= 0 && Height >= 0
                && X <= 1 && Y <= 1 && Width <= 1 && Height <= 1
                && X + Width <= 1.00001f && Y + Height <= 1.00001f
                && (Width == 0 || X < 1) && (Height == 0 || Y < 1)
                && (allowHidden || Width > 0 && Height > 0);
        }
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// The default canvas is 1280x720 with the content filling it and the camera in the lower-right
    /// area.
    /// </summary>
    public sealed class CanvasLayout
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public string BackgroundPath { get; set; }
        public SourcePlacement Content { get; set; }
        public SourcePlacement Camera { get; set; }

        public CanvasLayout()
        {
            Width = 1280;
            Height = 720;
            BackgroundPath = "";
            Content = new SourcePlacement();
            Camera = new SourcePlacement { X = 0.74f, Y = 0.66f, Width = 0.24f, Height = 0.32f };
        }
        /// <summary>
        /// A null background path becomes "", while a null placement stays null so that Validate
        /// can report it.
        /// </summary>
        public CanvasLayout Clone()
        {
            return new CanvasLayout
            {
                Width = Width,
                Height = Height,
                BackgroundPath = BackgroundPath ?? "",
                Content = Content == null ? null : Content.Clone(),
                Camera = Camera == null ? null : Camera.Clone()
            };
        }
    }

    public sealed class SceneDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CaptureId { get; set; }
        public string CaptureName { get; set; }
        public bool CaptureCursor { get; set; }
        public bool CameraEnabled { get; set; }
        public string CameraId { get; set; }
        public string CameraName { get; set; }
        public CanvasLayout Wide { get; set; }
        public CanvasLayout Portrait { get; set; }

        public SceneDefinition()
        {
            // Each new scene gets a fresh 32-character hexadecimal GUID; Migrate relies on this
            // for the ID of its single scene.
            Id = Guid.NewGuid().ToString("N");
            Name = "My scene";
            CaptureId = CaptureName = CameraId = CameraName = "";
            CaptureCursor = true;
            Wide = new CanvasLayout();
            // The portrait canvas swaps to 720x1280 and moves the camera to the top right, while
            // the content still fills the whole canvas.
            Portrait = new CanvasLayout
            {
                Width = 720,
                Height = 1280,
                Camera = new SourcePlacement { X = .65f, Y = .02f, Width = .32f, Height = .18f }
            };
        }
        /// <summary>
        /// The copy keeps the same Id, so it counts as the same scene in ProfileStore's uniqueness
        /// check; null text fields become "".
        /// </summary>
        public SceneDefinition Clone()
        {
            return new SceneDefinition {
                Id = Id, Name = Name, CaptureId = CaptureId ?? "", CaptureName = CaptureName ?? "",
                CaptureCursor = CaptureCursor,
                CameraEnabled = CameraEnabled,
                CameraId = CameraId ?? "", CameraName = CameraName ?? "",
                Wide = Wide == null ? null : Wide.Clone(), Portrait = Portrait == null ? null : Portrait.Clone()
            };
        }
        /// <summary>
        /// Returns an empty list when the scene is valid. requireAssets true makes the background
        /// check decode the image file; ProfileStore passes false.
        /// </summary>
        public List<string> Validate(bool requireAssets)
        {
            var errors = new List<string>();
            if (!ValidText(Id, 128, false)) errors.Add("The scene identifier is invalid.");
            if (!ValidText(Name, 64, false)) errors.Add("Use a scene name of 1 to 64 characters on one line.");
            if (!ValidText(CaptureId, 8192, true) || !ValidText(CameraId, 8192, true)
                || !ValidText(CaptureName, 1024, true) || !ValidText(CameraName, 1024, true))
                errors.Add("The saved source description is invalid. Select the source again.");
            ValidateCanvas(Wide, "Landscape", requireAssets, errors);
            ValidateCanvas(Portrait, "Portrait", requireAssets, errors);
            return errors;
        }
        /// <summary>
        /// With empty true, null or blank text passes; in every case the text must stay within the
        /// limit and must not contain NUL, CR or LF.
        /// </summary>
        private static bool ValidText(string text, int limit, bool empty)
        {
            if (!empty && string.IsNullOrWhiteSpace(text)) return false;
            if ((text ?? "").Length > limit) return false;
            return (text ?? "").IndexOfAny(new[] { '\0', '\r', '\n' }) < 0;
        }
        private static void ValidateCanvas(CanvasLayout canvas, string label, bool requireAssets, List<string> errors)
        {
            if (canvas == null) { errors.Add(label + " layout is missing."); return; }
            // Example: 720x1280 passes, while 721x1280 or 100x100 fails.
            if (canvas.Width < 160 || canvas.Height < 160 || canvas.Width > 3840 || canvas.Height > 3840
                || canvas.Width % 2 != 0 || canvas.Height % 2 != 0)
                errors.Add(label + " canvas must use even dimensions between 160 and 3840 pixels.");
            // The capture must have a positive size, while the camera may have zero width or
            // height.
            if (canvas.Content == null || !canvas.Content.IsValid(false))
                errors.Add(label + " capture must have a visible size and stay inside the canvas.");
            if (canvas.Camera == null || !canvas.Camera.IsValid(true))
                errors.Add(label + " camera must stay inside the canvas.");
            // A null result means the background is acceptable, which includes having no
            // background path at all.
            string background = BackgroundAsset.Validate(canvas.BackgroundPath, requireAssets);
            if (background != null) errors.Add(label + " background: " + background);
        }
    }

    public static class BackgroundAsset
    {
        /// <summary>
        /// The limits are 20 MiB of file data, 8192 pixels per side, and 24 million pixels in
        /// total, counted in decimal.
        /// </summary>
        public const long MaximumBytes = 20L * 1024L * 1024L;
        public const int MaximumSide = 8192;
        public const long MaximumPixels = 24L * 1000L * 1000L;

        /// <summary>
        /// Never throws: it returns null when the path is acceptable or blank, and a user-facing
        /// message otherwise.
        /// </summary>
        public static string Validate(string path, bool requireFile)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // Only drive-letter absolute paths such as C:\ or C:/ are accepted, so relative
                // and UNC paths are rejected, as are paths longer than 2048 characters.
                if (path.Length > 2048 || path.IndexOf('\0') >= 0
                    || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':'
                    || (path[2] != '\\' && path[2] != '/'))
                    return "Choose a local image file on this PC.";
                // The extension is checked case-insensitively on the name only; the file's actual
                // format is checked later in LoadBitmap.
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension != ".png" && extension != ".jpg" && extension != ".jpeg")
                    return "Choose a PNG or JPEG image.";
                // The file is decoded fully and then disposed at once. Missing files, limit
                // violations and other read errors are mapped by the catches below to their
                // messages.
                if (requireFile)
                    using (Bitmap ignored = LoadBitmap(path)) { }
                return null;
            }
            catch (FileNotFoundException) { return "The image is missing. Choose it again or remove the background."; }
            catch (InvalidDataException e) { return e.Message; }
            catch { return "The image could not be read. Choose a readable local PNG or JPEG file."; }
        }
        public static Bitmap LoadBitmap(string path)
        {
            // Calling Validate with requireFile false checks only the path text, so the two
            // methods do not call each other in a loop.
            string syntax = Validate(path, false);
            if (syntax != null) throw new InvalidDataException(syntax);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException();
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An empty file is rejected along with one over 20 MiB.
                if (input.Length <= 0 || input.Length > MaximumBytes)
                    throw new InvalidDataException("The image must be no larger than 20 MiB.");
                // Color management is off and the image data is validated during decoding.
                using (Image decoded = Image.FromStream(input, false, true))
                {
                    // The format is judged by the decoded contents, so a file renamed to .png that
                    // holds another format is rejected.
                    if (decoded.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid
                        && decoded.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
                        throw new InvalidDataException("The file contents must be PNG or JPEG.");
                    // Example: 6000x4000 is exactly 24,000,000 pixels and passes, while 6000x4001
                    // fails.
                    if (decoded.Width > MaximumSide || decoded.Height > MaximumSide
                        || (long)decoded.Width * decoded.Height > MaximumPixels)
                        throw new InvalidDataException("The image must be at most 8192 pixels per side and 24 megapixels.");
                    // Returns an independent copy so the stream and the decoded image can be
                    // disposed here; the caller owns the returned Bitmap and must dispose it.
                    return new Bitmap(decoded);
                }
            }
        }
    }
}
