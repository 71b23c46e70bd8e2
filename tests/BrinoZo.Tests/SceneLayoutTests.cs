/*
 * Covers the scene model. SourcePlacement holds boxes in canvas fractions from 0 to 1, and its
 * IsValid flag decides whether a zero-size hidden box is allowed. ToRectangle maps a valid box to
 * pixels and keeps visible boxes at least one pixel in size. SceneDefinition.Validate returns one
 * message per broken rule, prefixing layout messages with "Landscape" or "Portrait".
 * BackgroundAsset.Validate returns null for a usable image path, and Clone copies a scene deeply.
 */
using System;
using System.Drawing;
using Xunit;

namespace BrinoZo.Tests
{
    public class SceneLayoutTests
    {
        [Fact]
        public void PlacementMustStayInsideTheCanvas()
        {
            Assert.True(new SourcePlacement().IsValid(false));
            // 0.74 + 0.26 reaches exactly the right edge and is still accepted.
            Assert.True(new SourcePlacement { X = 0.74f, Width = 0.26f }.IsValid(false));
            Assert.False(new SourcePlacement { X = float.NaN }.IsValid(true));
            Assert.False(new SourcePlacement { Y = -0.01f, Height = 0.5f }.IsValid(true));
            Assert.False(new SourcePlacement { Width = 1.01f }.IsValid(true));
            // 0.5 + 0.6 = 1.1, past the right edge.
            Assert.False(new SourcePlacement { X = 0.5f, Width = 0.6f }.IsValid(true));
            Assert.False(new SourcePlacement { Y = 0.3f, Height = 0.8f }.IsValid(true));
        }

        [Fact]
        public void HiddenPlacementNeedsPermission()
        {
            // A zero-width box at the right edge counts as hidden.
            var hidden = new SourcePlacement { X = 1, Width = 0 };
            Assert.True(hidden.IsValid(true));
            Assert.False(hidden.IsValid(false));
            // A height of 0.00001 is not zero, so this is a visible box starting at the bottom
            // edge and is refused even when hidden boxes are allowed.
            Assert.False(new SourcePlacement { Y = 1, Height = 0.00001f, Width = 0.5f }.IsValid(true));
        }

        [Fact]
        public void ToRectangleMapsAndClamps()
        {
            // 0.25 × 1280 = 320, 0.25 × 720 = 180, 0.5 × 1280 = 640 and 0.5 × 720 = 360.
            Assert.Equal(new Rectangle(320, 180, 640, 360), new SourcePlacement { X = 0.25f, Y = 0.25f, Width = 0.5f, Height = 0.5f }.ToRectangle(1280, 720));
            // 0.0005 × 1280 = 0.64 pixels grows to the 1-pixel minimum, and the x of 1279.36
            // becomes 1279, so the box ends at 1280.
            Assert.Equal(new Rectangle(1279, 0, 1, 720), new SourcePlacement { X = 0.9995f, Width = 0.0005f }.ToRectangle(1280, 720));
            Assert.Equal(new Rectangle(0, 0, 1, 1), new SourcePlacement { Width = 0.0001f, Height = 0.0001f }.ToRectangle(1280, 720));
            // A hidden box keeps zero width and sits at x 1280 instead of growing to 1 pixel.
            Assert.Equal(new Rectangle(1280, 0, 0, 720), new SourcePlacement { X = 1, Width = 0 }.ToRectangle(1280, 720));
            // The tolerated overshoot past the right edge only shows on a very wide canvas.
            Assert.Equal(new Rectangle(50000, 0, 50000, 100), new SourcePlacement { X = 0.5f, Width = 0.500009f }.ToRectangle(100000, 100));
            // A zero-size canvas throws, and so does a placement that fails IsValid; neither is
            // clamped.
            Assert.Throws<ArgumentException>(() => new SourcePlacement().ToRectangle(0, 720));
            Assert.Throws<ArgumentException>(() => new SourcePlacement { X = 0.5f, Width = 0.6f }.ToRectangle(1280, 720));
        }

        [Fact]
        public void SceneValidationReportsEachProblem()
        {
            Assert.Empty(new SceneDefinition().Validate(false));
            // 129 characters, one past 128.
            Assert.Equal(new[] { "The scene identifier is invalid." }, new SceneDefinition { Id = new string('i', 129) }.Validate(false));
            // The carriage return breaks the one-line rule.
            Assert.Equal(new[] { "Use a scene name of 1 to 64 characters on one line." }, new SceneDefinition { Name = "a\rb" }.Validate(false));
            Assert.Equal(new[] { "The saved source description is invalid. Select the source again." }, new SceneDefinition { CameraName = new string('c', 1025) }.Validate(false));
            // Null capture and camera names are accepted, just like empty ones.
            Assert.Empty(new SceneDefinition { CaptureId = null, CameraName = null }.Validate(false));

            // Breaks several rules at once. The messages come back in the order canvas, capture,
            // camera, background, then the missing portrait layout.
            var scene = new SceneDefinition { Portrait = null };
            scene.Wide.Width = 1281;
            // The capture box may not be hidden, so zero width is an error here.
            scene.Wide.Content = new SourcePlacement { Width = 0 };
            scene.Wide.Camera = null;
            // A relative path fails the local-file rule, and BackgroundAsset's message gets the
            // "Landscape background:" prefix.
            scene.Wide.BackgroundPath = "relative.png";
            Assert.Equal(new[] {
                "Landscape canvas must use even dimensions between 160 and 3840 pixels.",
                "Landscape capture must have a visible size and stay inside the canvas.",
                "Landscape camera must stay inside the canvas.",
                "Landscape background: Choose a local image file on this PC.",
                "Portrait layout is missing." }, scene.Validate(false));

            // Hidden camera is allowed; the smallest and largest even sizes pass.
            scene = new SceneDefinition();
            // The camera, unlike the capture, may be hidden with zero width.
            scene.Portrait.Camera.Width = 0;
            scene.Portrait.Width = 160;
            scene.Portrait.Height = 3840;
            Assert.Empty(scene.Validate(false));
            // 3842 is even but above 3840, so exactly one message is returned.
            scene.Portrait.Height = 3842;
            Assert.Single(scene.Validate(false));
        }

        [Fact]
        public void BackgroundPathRules()
        {
            // A blank path means no background and passes even when the file check is on.
            Assert.Null(BackgroundAsset.Validate(" ", true));
            // The extension check ignores case, so ".JPEG" passes.
            Assert.Null(BackgroundAsset.Validate(@"C:\images\bg.JPEG", false));
            Assert.Null(BackgroundAsset.Validate("D:/bg.png", false));
            // Network share paths and drive-relative paths such as "C:bg.png" are both refused as
            // not local.
            Assert.Equal("Choose a local image file on this PC.", BackgroundAsset.Validate(@"\\server\share\bg.png", false));
            Assert.Equal("Choose a local image file on this PC.", BackgroundAsset.Validate("C:bg.png", false));
            Assert.Equal("Choose a PNG or JPEG image.", BackgroundAsset.Validate(@"C:\bg.gif", false));
            // With the second argument true, the file must also exist.
            Assert.Equal("The image is missing. Choose it again or remove the background.", BackgroundAsset.Validate(@"C:\missing\bg.png", true));
        }

        [Fact]
        public void CloneIsDeep()
        {
            // The null CaptureId and BackgroundPath come back as empty strings in the copy.
            var scene = new SceneDefinition { CaptureId = null, CameraEnabled = true, CaptureCursor = false };
            scene.Wide.BackgroundPath = null;
            var copy = scene.Clone();
            Assert.Equal(scene.Id, copy.Id);
            Assert.True(copy.CameraEnabled);
            Assert.False(copy.CaptureCursor);
            Assert.Equal("", copy.CaptureId);
            Assert.Equal("", copy.Wide.BackgroundPath);
            Assert.Equal(scene.Portrait.Camera.X, copy.Portrait.Camera.X);
            Assert.Equal(scene.Portrait.Height, copy.Portrait.Height);

            // Changes to the copy's nested placements and canvas size must not reach the original;
            // 0.02 is the default portrait camera Y.
            copy.Wide.Content.X = 0.5f;
            copy.Portrait.Camera.Y = 0.5f;
            copy.Wide.Width = 1920;
            Assert.Equal(0f, scene.Wide.Content.X);
            Assert.Equal(0.02f, scene.Portrait.Camera.Y);
            Assert.Equal(1280, scene.Wide.Width);

            scene.Portrait = null;
            // A null Portrait stays null in the copy.
            Assert.Null(scene.Clone().Portrait);
        }
    }
}
