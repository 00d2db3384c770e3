/*
 * These tests drive render mode through TestEditor script lines, letting the render finish or
 * abort, then reading its progress text, its exported PNG, the dialog's settings and the saved
 * state. WaitForRender polls until the Export Render button appears, Screenshot decodes
 * Screenshot.png to RGBA bytes, and Pixel picks one pixel out of that data. Since renders run over
 * several frames, every check of a result follows a wait.
 */
using System;
using System.IO;
using System.Linq;
using BlockEdit;
using PixelEngine;
using StbImageSharp;
using Xunit;
using static Tests.TestEditor;

namespace Tests
{
    public class RenderTests
    {
        /// <summary>Runs frames until the render has ended.</summary>
        private static void WaitForRender(TestEditor editor)
        {
            // Runs at most 100 frames of 0.2 seconds each, about 20 seconds of game time, and
            // stops early once the export button appears.
            for (int i = 0; i < 100 && !editor.Screen().Contains("text=\"Export Render\""); i++) editor.Run("wait 0.2");
            Assert.Contains("text=\"Export Render\"", editor.Screen());
        }

        private static ImageResult Screenshot(TestEditor editor)
        {
            return ImageResult.FromMemory(File.ReadAllBytes(editor.File("Screenshot.png")), ColorComponents.RedGreenBlueAlpha);
        }

        private static byte[] Pixel(ImageResult image, int x, int y)
        {
            // Each pixel takes four bytes in row order, so pixel (48, 27) of a 96-wide image
            // starts at (48 + 27 × 96) × 4 = 10560.
            return image.Data.Skip((x + y * image.Width) * 4).Take(4).ToArray();
        }

        [Fact]
        public void RenderShowsProgressAndExportsThePngWithOrWithoutBackground()
        {
            using (var editor = new TestEditor())
            {
                // A red tower of three blocks in the middle of a close view.
                editor.Run("tap " + Swatch(9), "key Space", "key PageUp", "key Space", "key PageUp", "key Space", "key C");
                editor.Run(Enumerable.Repeat("key Shift Up", 10).ToArray());
                // Quick Preview followed by a small 96 x 54 size keeps the render short.
                editor.Run("wait 0.5", "key Ctrl R", "click Presets", "click Quick Preview", "click Change", "type 96x54");
                // Right after Render starts, the progress text counts samples out of the preset's
                // 16.
                Assert.Matches("text \"Sample \\d+ of 16\"", editor.Run("click Render", "screen"));
                WaitForRender(editor);

                var console = Console.Out;
                // Console output is captured while exporting to see the path reported as shared,
                // and restored before any assertion.
                var shared = new StringWriter();
                Console.SetOut(shared);
                editor.Run("click Export Render", "click Include Background Color");
                Console.SetOut(console);
                Assert.Contains("Shared " + editor.File("Screenshot.png"), shared.ToString());
                var image = Screenshot(editor);
                Assert.Equal((96, 54), (image.Width, image.Height));
                // With the background included, the corner pixel is opaque black.
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(image, 0, 0));
                foreach (var y in new[] { 27, 35 })
                {
                    var tower = Pixel(image, 48, y);
                    // Red must be more than twice both green and blue, with full alpha, at two
                    // heights on the tower.
                    Assert.True(tower[0] > 2 * tower[1] && tower[0] > 2 * tower[2] && tower[3] == 255);
                }
                // Upright: the tower goes down from the cursor block at the middle, not up.
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(image, 48, 19));

                editor.Run("click Export Render", "click Transparent Background");
                image = Screenshot(editor);
                // With a transparent background, empty pixels have alpha 0 while the tower stays
                // opaque.
                Assert.Equal(0, Pixel(image, 0, 0)[3]);
                Assert.Equal(0, Pixel(image, 48, 19)[3]);
                Assert.Equal(255, Pixel(image, 48, 35)[3]);

                Assert.Contains("button name=Draw", editor.Run("click Exit Render", "screen"));
            }
        }

        [Fact]
        public void EscapeAbortsTheRenderEarly()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                // 1920 x 1080 is large enough that the render cannot finish before Escape arrives.
                editor.Run("key Ctrl R", "click Change", "type 1920x1080", "click Render");
                // Escape is pressed through the input manager and one frame runs, so the abort is
                // seen while the render is still going.
                PixGame.InputManager.PressKeys(new[] { PixInputKey.Escape });
                editor.Player.Frame();
                Assert.Contains("text \"Aborting Render\"", editor.Screen());
                WaitForRender(editor);
                var progress = BlockRendererInterface.Instance.Element.Children.OfType<TextBlock>().Single().Text;
                // The progress reads "Sample N of 144"; word 1 is N.
                int done = int.Parse(progress.Split(' ')[1]);
                // N between 1 and 143 means rendering began and stopped before the last of its 144
                // samples.
                Assert.InRange(done, 1, 143);
                Assert.EndsWith(" of 144", progress);
            }
        }

        [Fact]
        public void RenderDialogShowsAndChangesTheSceneSettings()
        {
            using (var editor = new TestEditor())
            {
                var screen = editor.Run("click MainMenu", "click Render", "screen");
                Assert.Contains("text \"Render Resolution: 960x540\"", screen);
                var settings = Editor.BlockScene.RenderSettings;
                // Taps the first and the fourth right arrows of the dialog, one step each.
                editor.Run("tap " + Centre(screen, "button image=ArrowRight"), "tap " + Centre(screen, "button image=ArrowRight", 3));
                Assert.Equal(13, settings.RenderAA);
                Assert.Equal(0.001f, settings.RenderApertureSize, 4);

                editor.Run("click Presets", "click Medium Quality with DOF", "wait 0.1");
                // The preset sets the sample counts, the ambient occlusion distance and the sun
                // size, and changes the resolution as well.
                Assert.Equal((6, 2f, 4, 50f), (settings.RenderAA, settings.RenderMaxAODist, settings.RenderCastAA, Editor.Sun.Size));
                Assert.Equal(0.02f, settings.RenderApertureSize, 4);
                Assert.Contains("text \"Render Resolution: 853x480\"", editor.Screen());

                Assert.Contains("Ambient Quality: the amount of rays", editor.Run("click Help", "screen"));
                // Continue closes only the help text; the dialog with Presets stays until Cancel.
                screen = editor.Run("click Continue", "screen");
                Assert.DoesNotContain("Ambient Quality: the amount", screen);
                Assert.Contains("text=\"Presets\"", screen);
                Assert.DoesNotContain("text=\"Presets\"", editor.Run("click Cancel", "screen"));
            }
        }

        [Fact]
        public void ResolutionTakesWidthByHeightInAnyCaseAndIgnoresOtherText()
        {
            using (var editor = new TestEditor())
            {
                // An uppercase X separator is accepted.
                editor.Run("key Ctrl R", "click Change", "type 96X54");
                Assert.Contains("Render Resolution: 96x54", editor.Screen());
                // Empty text, a missing part, a third number or letters in place of digits all
                // leave the resolution at 96x54.
                foreach (var text in new[] { "", "96", "96x54x2", "ax54", "96x" })
                {
                    editor.Run("click Change", "type " + text);
                    Assert.Contains("Render Resolution: 96x54", editor.Screen());
                }
                int width = 0;
                // The accepted width is also stored in the saved state.
                PixSaveState.TryGetInt("RenderWidth", ref width);
                Assert.Equal(96, width);
            }
        }
    }
}
