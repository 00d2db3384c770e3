/*
 * Exercises the block editor end to end through a scripted TestEditor. Each test disposes its
 * editor at the end of its using block. A test feeds it command strings: clicks on named buttons,
 * keys, taps, and press-drag-release sequences at screen points from At. It then checks the model
 * through Block, BlockCount and the static Editor state. Most tests start from an empty model or
 * from Floor, which adds 16 blocks (see 16 + 9 below). Tests that import files write them into a
 * fresh folder first and delete that folder only after the editor is disposed.
 */
using System.IO;
using System.Linq;
using BlockEdit;
using BlockLib;
using Microsoft.Xna.Framework;
using PixelEngine;
using Xunit;
using static Tests.TestEditor;

namespace Tests
{
    public class EditingTests
    {
        [Fact]
        public void DrawToolAddsDeletesAndTogglesBlocks()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                editor.Run("click Draw", "tap " + At(8.5f, 1, 8.5f), "tap " + At(5.5f, 0.5f, 8));
                // Tapping at height 1 over (8, 8) adds on top of the floor, while the tap at
                // height 0.5 lands in the floor layer at (5, 0, 7). Two adds bring the 16 floor
                // blocks to 18.
                Assert.Equal((1, 1), (Block(8, 1, 8), Block(5, 0, 7)));
                Assert.Equal(18, BlockCount());

                // Dragging from cell (8, 9) to (6, 11) fills the whole 3 by 3 rectangle between
                // the corners, so 18 + 9 = 27 blocks.
                editor.Run("down " + At(8.5f, 1, 9.5f), "drag " + At(8.2f, 1, 9.8f), "drag " + At(6.5f, 1, 11.5f), "up " + At(6.5f, 1, 11.5f));
                Assert.Equal(27, BlockCount());
                Assert.All(new[] { 6, 7, 8 }, x => Assert.All(new[] { 9, 10, 11 }, z => Assert.Equal(1, Block(x, 1, z))));

                // In delete mode, tapping the top face at height 2 removes the block below it at
                // (8, 1, 8), leaving 26.
                editor.Run("click DrawModeDelete", "tap " + At(8.5f, 2, 8.5f));
                Assert.Equal(0, Block(8, 1, 8));
                editor.Run("down " + At(8.5f, 2, 9.5f), "drag " + At(8.2f, 2, 9.8f), "drag " + At(7.5f, 2, 10.5f), "up " + At(7.5f, 2, 10.5f));
                // The 2 by 2 delete drag from (8, 9) to (7, 10) takes 26 down to 22 and leaves (6,
                // 1, 11) outside it untouched.
                Assert.Equal(22, BlockCount());
                Assert.Equal((0, 0, 1), (Block(7, 1, 10), Block(8, 1, 9), Block(6, 1, 11)));

                // In select mode Space and the on-screen main action each toggle the cursor cell,
                // so two toggles restore its first value.
                editor.Run("click DrawModeSelect");
                int x0 = Editor.CursorX, y0 = Editor.CursorY, z0 = Editor.CursorZ;
                int before = Block(x0, y0, z0);
                editor.Run("key Space");
                Assert.NotEqual(before, Block(x0, y0, z0));
                editor.Run("click ToolMainAction");
                Assert.Equal(before, Block(x0, y0, z0));

                // Holding the action while the cursor moves writes, or clears, each cell on the way in one undo step.
                var action = Centre(editor.Screen(), "button name=ToolMainAction");
                // With the add mode on and the cursor raised one layer, holding the button over
                // three cells takes 22 to 25, and one Ctrl Z goes straight back to 22.
                editor.Run("click DrawModeAdd", "key PageUp", "down " + action, "wait 0.1", "key Right", "key Right", "up " + action);
                Assert.Equal(25, BlockCount());
                editor.Run("key Ctrl Z");
                Assert.Equal(22, BlockCount());
                // Two layers down in delete mode, the same hold over three cells lowers the count
                // by two. One Ctrl Z restores both.
                editor.Run("click DrawModeDelete", "key PageDown", "key PageDown", "down " + action, "wait 0.1", "key Left", "key Left", "up " + action);
                Assert.Equal(20, BlockCount());
                editor.Run("key Ctrl Z");
                Assert.Equal(22, BlockCount());

                // The help overlay names the current draw mode, and Continue closes it.
                Assert.Contains("Add mode: Tap to add a block", editor.Run("click ShowHelp", "screen"));
                Assert.DoesNotContain("Add mode:", editor.Run("click Continue", "screen"));
            }
        }

        [Fact]
        public void MouseDragThatPausesWhileHeldIsOneTouchWithOneDrag()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                // Waits of 0.6 and 0.3 seconds while the mouse is held must not split the gesture
                // into a second touch or a second drag.
                editor.Run("click Draw", "down " + At(8.5f, 1, 9.5f), "drag " + At(8.2f, 1, 9.8f), "wait 0.6",
                    "drag " + At(6.5f, 1, 11.5f), "wait 0.3", "up " + At(6.5f, 1, 11.5f));
                // Only the 3 by 3 rectangle is added to the 16 floor blocks, and (8, 1, 8) stays
                // empty.
                Assert.Equal(16 + 9, BlockCount());
                Assert.Equal(0, Block(8, 1, 8));
            }
        }

        [Fact]
        public void SelectionFillsSolidFacesAndEdgesOfABox()
        {
            using (var editor = new TestEditor())
            {
                // From (8, 0, 8) to (6, 2, 10) and back, selecting the same box.
                var box = new[] { "key Space", "key Left", "key Left", "key Up", "key Up", "key PageUp", "key PageUp" };
                var boxBack = new[] { "key Space", "key Right", "key Right", "key Down", "key Down", "key PageDown", "key PageDown" };
                // Fill with nothing selected only shows "No Selection" and leaves the empty model
                // as it was.
                Assert.Contains("text \"No Selection\"", editor.Run("click Select", "click SelectionFill", "screen"));
                Assert.Equal(0, BlockCount());

                editor.Run(box);
                editor.Run("click SelectionFill");
                // The box spans three cells on each axis, so filling it gives 3 × 3 × 3 = 27
                // blocks.
                Assert.Equal(27, BlockCount());
                // The box is rebuilt from its other corner with boxBack after the undo. This
                // checks that key F gives the same result whichever corner is the cursor.
                editor.Run("key Ctrl Z");
                editor.Run(boxBack);
                editor.Run("key F");
                // Key F keeps the six faces and drops the one interior cell, so 27 − 1 = 26, and
                // the centre (7, 1, 9) is empty.
                Assert.Equal(26, BlockCount());
                Assert.Equal(0, Block(7, 1, 9));
                editor.Run("key Ctrl Z");
                editor.Run(box);
                editor.Run("key O");
                // Key O keeps only edges: 8 corners plus one middle cell on each of the 12 edges
                // give 20. The face centre (7, 0, 9) stays empty, and the edge cell (8, 0, 9) is
                // kept.
                Assert.Equal(20, BlockCount());
                Assert.Equal((0, 1), (Block(7, 0, 9), Block(8, 0, 9)));
            }
        }

        [Fact]
        public void SelectionCopiesCutsSwapsCornersAndPastes()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                // Space followed by Right selects two cells along x, and Ctrl C copies a 2 × 1 × 1
                // model without changing the 16 blocks.
                var screen = editor.Run("key Space", "key Right", "key Ctrl C", "screen");
                Assert.Contains("Selection Copied to Clipboard", screen);
                Assert.Equal((2, 1, 1), (Editor.CopyModel.XSize, Editor.CopyModel.YSize, Editor.CopyModel.ZSize));
                Assert.Equal(16, BlockCount());

                editor.Run("key Space", "key Right", "key Right", "click SelectionSwitchCorner");
                // Switching corners swaps the cursor with the selection start, and Ctrl H swaps
                // them back, as the 5 and 7 change places.
                Assert.Equal((5, 7), (Editor.CursorX, Editor.SelectionStartX));
                editor.Run("key Ctrl H");
                Assert.Equal((7, 5), (Editor.CursorX, Editor.SelectionStartX));
                // Cutting the three-wide selection removes its 3 floor blocks (16 to 13) and
                // replaces the copy with a model 3 wide.
                editor.Run("key Ctrl X");
                Assert.Equal(13, BlockCount());
                Assert.Equal(3, Editor.CopyModel.XSize);

                // Ctrl Right turns the pasted model a quarter turn, exchanging its x and z sizes
                // (3 × 1 becomes 1 × 3), and PageUp lifts it one layer.
                editor.Run("click Paste", "key Ctrl Right", "key PageUp");
                Assert.True(Editor.InPaste);
                Assert.Equal((1, 3), (Editor.CopyModel.XSize, Editor.CopyModel.ZSize));
                // Space places the paste and Escape leaves paste mode. The three cut blocks come
                // back as a column along z at x = 5, y = 1, so the count returns to 16.
                editor.Run("key Space", "key Escape");
                Assert.False(Editor.InPaste);
                Assert.Equal(16, BlockCount());
                Assert.All(new[] { 11, 12, 13 }, z => Assert.Equal(1, Block(5, 1, z)));
            }
        }

        [Fact]
        public void SelectionByDraggingAndTextInsert()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                // Holding still for 0.2 seconds before dragging makes the gesture a selection
                // rather than a draw, from (8, 1, 8) to (5, 1, 9).
                editor.Run("down " + At(8.5f, 1, 8.5f), "wait 0.2", "drag " + At(8.2f, 1, 8.8f), "drag " + At(5.5f, 1, 9.5f), "up " + At(5.5f, 1, 9.5f));
                Assert.True(Editor.InSelection);
                Assert.Equal((8, 1, 8, 5, 1, 9), (Editor.SelectionStartX, Editor.SelectionStartY, Editor.SelectionStartZ, Editor.CursorX, Editor.CursorY, Editor.CursorZ));
                editor.Run("click SelectionFill");
                // The selection covers 4 × 1 × 2 = 8 cells on top of the floor, so filling it
                // gives 24.
                Assert.Equal(24, BlockCount());

                // Inserting empty text produces no copy model.
                editor.Run("click InsertText", "type");
                Assert.Null(Editor.CopyModel);
                editor.Run("click InsertText", "type Hi", "key Space", "key Escape");
                // The text "Hi" becomes an 11 × 8 × 2 copy model, and placing it with Space adds
                // blocks beyond the 24.
                Assert.Equal((11, 8, 2), (Editor.CopyModel.XSize, Editor.CopyModel.YSize, Editor.CopyModel.ZSize));
                Assert.True(BlockCount() > 24);
            }
        }

        [Fact]
        public void PaintToolPaintsFillsAndPicksColours()
        {
            using (var editor = new TestEditor())
            {
                editor.Run(Floor);
                // Swatch 5 paints value 6, so block values appear to be the palette index plus
                // one. Tapping the top face at height 1 paints the floor block under it.
                editor.Run("click Paint", "tap " + Swatch(5), "tap " + At(8.5f, 1, 8.5f));
                Assert.Equal(6, Block(8, 0, 8));
                editor.Run("down " + At(8.5f, 1, 9.5f), "drag " + At(8.2f, 1, 9.8f), "drag " + At(7.5f, 1, 9.5f),
                    "drag " + At(6.5f, 1, 9.5f), "drag " + At(5.5f, 1, 9.5f), "up " + At(5.5f, 1, 9.5f));
                // A paint drag colours every floor cell it passes over, here the row z = 9 from x
                // = 5 to 8.
                Assert.All(new[] { 5, 6, 7, 8 }, x => Assert.Equal(6, Block(x, 0, 9)));

                // The painted row splits the rest of the floor in two.
                editor.Run("tap " + Swatch(7), "click ToolModeFill", "tap " + At(6.5f, 1, 11.5f));
                // The fill spreads only through cells of the tapped colour, so rows 10 and 11 turn
                // 8 while the painted row 9 stays 6.
                Assert.All(new[] { 5, 6, 7, 8 }, x => Assert.Equal((8, 8, 6), (Block(x, 0, 10), Block(x, 0, 11), Block(x, 0, 9))));
                // Row 8 lies across the painted row, so the fill never reaches it and it keeps
                // value 1.
                Assert.All(new[] { 5, 6, 7 }, x => Assert.Equal(1, Block(x, 0, 8)));

                // Picking the floor colour (value 1) selects palette index 0, one below the block
                // value.
                editor.Run("click ToolModeColorPick", "tap " + At(6.5f, 1, 8.5f));
                Assert.Equal(0, Editor.PaletteInterface.SelectedColorIndex);
            }
        }

        [Fact]
        public void UndoPutsBackEachStepInReverseOrder()
        {
            using (var editor = new TestEditor())
            {
                // Undo with an empty history does nothing.
                editor.Run("key Ctrl Z");
                Assert.Equal(0, BlockCount());
                editor.Run(Floor);
                editor.Run("click Draw", "tap " + At(8.5f, 1, 8.5f), "click Paint", "tap " + Swatch(2), "tap " + At(7.5f, 1, 8.5f));
                // Drawing added (8, 1, 8), making 17 blocks, and painting with swatch 2 set (7, 0,
                // 8) to 3.
                Assert.Equal((17, 3), (BlockCount(), Block(7, 0, 8)));
                // Drawing on the cursor block, which already has the colour, starts an undo group and changes nothing.
                editor.Run("click Draw", "key Space");

                // Ctrl Z and the Undo button take the steps back newest first: first the paint (3
                // back to 1), then the drawn block (17 to 16), then the whole floor (16 to 0).
                editor.Run("key Ctrl Z");
                Assert.Equal((17, 1), (BlockCount(), Block(7, 0, 8)));
                editor.Run("click Undo");
                Assert.Equal((16, 0), (BlockCount(), Block(8, 1, 8)));
                editor.Run("key Ctrl Z");
                Assert.Equal(0, BlockCount());
                // Once the history is used up, further Undo leaves the model unchanged.
                editor.Run("click Undo");
                Assert.Equal(0, BlockCount());

                // After a resize to width 12, the step that added (13, 0, 8) is put back without that cell.
                editor.Run("key Space");
                editor.Run(Enumerable.Repeat("key Right", 6).ToArray());
                editor.Run("key Space", "click MainMenu", "click Resize Model");
                var width = Centre(editor.Screen(), "button image=ArrowLeft");
                editor.Run(Enumerable.Repeat("tap " + width, 4).ToArray());
                editor.Run("click Resize", "key Ctrl Z");
                // After the resize and one undo, the width stays 12 and the block at (7, 0, 8)
                // with value 3 is the only one left. The next undo then removes it.
                Assert.Equal((12, 1, 3), (Editor.Model.XSize, BlockCount(), Block(7, 0, 8)));
                editor.Run("key Ctrl Z");
                Assert.Equal(0, BlockCount());
            }
        }

        [Fact]
        public void CursorStaysInsideTheModelAndShiftTurnsTheCamera()
        {
            using (var editor = new TestEditor())
            {
                editor.Run("click Right", "click Up", "click In", "click Down", "click Down", "click Out");
                // Up followed by two Downs ends at y = 0, because the second Down is clamped at
                // the floor. In and Out cancel out on z.
                Assert.Equal((9, 0, 8), (Editor.CursorX, Editor.CursorY, Editor.CursorZ));
                // Ten Left presses from x = 9 stop at the lower bound 0 rather than going
                // negative.
                editor.Run(Enumerable.Repeat("key Left", 10).ToArray());
                Assert.Equal(0, Editor.CursorX);

                var forward = Editor.Camera.Forward;
                float distance = Editor.Camera.DesiredDistance;
                // With Shift, the arrow and page keys move the camera instead of the cursor. Left
                // swings the forward vector's x, PageUp raises its y, and Up shortens the desired
                // distance.
                editor.Run("key Shift Left", "wait 0.3");
                Assert.Equal(0, Editor.CursorX);
                Assert.True(Editor.Camera.Forward.X < forward.X - 0.01f);
                forward = Editor.Camera.Forward;
                editor.Run("key Shift PageUp", "wait 0.3");
                Assert.True(Editor.Camera.Forward.Y > forward.Y + 0.01f);
                editor.Run("key Shift Up");
                Assert.True(Editor.Camera.DesiredDistance < distance);
                Assert.Equal(8, Editor.CursorZ);

                // Key C centres the camera target on the middle of the cursor cell, here (0, 0, 8)
                // plus 0.5 on each axis.
                editor.Run("key C");
                Assert.Equal(new Vector3(0.5f, 0.5f, 8.5f), Editor.Camera.TargetPosition);
                editor.Run("click Move");
                Assert.Equal(ECameraMode.Move, Editor.CameraMode);
                editor.Run("click Rotate");
                Assert.Equal(ECameraMode.Rotate, Editor.CameraMode);
            }
        }

        [Fact]
        public void PaletteSelectsPagesAndEditsColours()
        {
            var data = NewFolder();
            var model = new BlockModel(2);
            // One block of value 40 makes the imported model depend on a palette entry well past
            // the first chunk.
            model.Blocks[0][0][0] = 40;
            WriteImport(data, model);
            using (var editor = new TestEditor(data))
            {
                var swatch = Swatch(3).Split(' ').Select(int.Parse).ToArray();
                editor.Run("tap " + Swatch(3), "tap " + (swatch[0] + 24) + " " + swatch[1], "key Space");
                Assert.Equal(4, Block(8, 0, 8));

                // Holding a swatch for 0.7 seconds opens its menu, which offers Edit Color.
                editor.Run("down " + Swatch(3), "wait 0.7", "up " + Swatch(3), "click Edit Color");
                editor.Run("tap " + InPicker<HuePicker>(0.5f, 0.5f), "tap " + InPicker<SaturationValuePicker>(0.9f, 0.1f), "click Select");
                var picked = Editor.Model.Palette[3];
                // The picked hue of 178 degrees is green-blue, so the rebuilt mesh vertex of the
                // block has more green than red. This shows that palette edits reach the mesh.
                AssertPicked(picked, 178, 0.9f, 0.9f);
                var vertex = Editor.Model.MeshBuilder.VertexBuffers[0].GetVertex(0).Color;
                Assert.True(vertex.G > vertex.R);

                editor.Run("tap " + Swatch(3), "tap " + Swatch(3), "click Edit Color");
                // Cancel discards the picker change and keeps the palette entry as it was.
                editor.Run("tap " + InPicker<SaturationValuePicker>(0, 1), "click Cancel");
                Assert.Equal(picked, Editor.Model.Palette[3]);

                editor.Run("click MainMenu", "click Import", "click big.vox");
                Assert.Equal(256, Editor.Model.Palette.Length);
                editor.Run("tap " + Swatch(1), "tap " + Swatch(1), "click Next Colors");
                // The 256-colour import pages in chunks of 32 colours, so Next Colors moves to
                // chunk 1, whose first index is 32.
                Assert.Equal((1, 32), (Editor.PaletteInterface.CurrentChunk, Editor.PaletteInterface.SelectedColorIndex));
                // Stepping back twice from chunk 1 wraps past chunk 0 to the last chunk, 7, since
                // 256 / 32 gives chunks 0 to 7.
                editor.Run("tap " + Swatch(1), "tap " + Swatch(1), "click Previous Colors", "tap " + Swatch(1), "tap " + Swatch(1), "click Previous Colors");
                Assert.Equal(7, Editor.PaletteInterface.CurrentChunk);
            }
            // The folder is removed only after the using block has disposed the editor.
            Directory.Delete(data, true);
        }

        [Fact]
        public void NewModelAndResize()
        {
            var data = NewFolder();
            WriteImport(data, new BlockModel(16));
            using (var editor = new TestEditor(data))
            {
                editor.Run("key Space", "key Right", "key Right", "key Space");
                // The default tool draws at the cursor with Space, so Right, Right leaves blocks
                // at x = 8 and x = 10 and the cursor at 10.
                Assert.Equal((1, 1, 10), (Block(8, 0, 8), Block(10, 0, 8), Editor.CursorX));
                editor.Run("click MainMenu", "click Resize Model");
                var width = Centre(editor.Screen(), "button image=ArrowLeft");
                editor.Run(Enumerable.Repeat("tap " + width, 7).ToArray());
                editor.Run("click Resize");
                // Each tap on the width arrow narrows the width by one, so seven taps take 16 to
                // 9.
                Assert.Equal((9, 16, 16), (Editor.Model.XSize, Editor.Model.YSize, Editor.Model.ZSize));
                // The block at x = 10 falls outside the new width and is dropped, and the cursor
                // is clamped to 8, the last valid x.
                Assert.Equal((1, 1, 8), (BlockCount(), Block(8, 0, 8), Editor.CursorX));

                editor.Run("click MainMenu", "click Import", "click big.vox", "click MainMenu", "click New Model");
                // Holding the width arrow for 1.5 seconds repeats it until the width reaches its
                // lower limit of 1.
                editor.Run("down " + width, "wait 1.5", "up " + width);
                Assert.Contains("Use current color palette?", editor.Run("click Create", "screen"));
                editor.Run("click Yes");
                // Yes keeps the imported 256-colour palette, and Use Default switches to a
                // 16-colour one.
                Assert.Equal((1, 16, 16, 256), (Editor.Model.XSize, Editor.Model.YSize, Editor.Model.ZSize, Editor.Model.Palette.Length));
                editor.Run("click MainMenu", "click New Model", "click Create", "click Use Default");
                Assert.Equal(16, Editor.Model.Palette.Length);
                Assert.Contains("text \"Palettes\"", editor.Run("click MainMenu", "click New Model", "click Create", "click Load New", "screen"));
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void SunToolTurnsTheSunAndLightingRelightsTheModel()
        {
            using (var editor = new TestEditor())
            {
                editor.Run("key Space", "click Sun");
                var screen = editor.Screen();
                var arrows = new[] { "tap " + Centre(screen, "button image=ArrowRight"), "tap " + Centre(screen, "button image=ArrowRight", 1) };
                float leftRight = Editor.Sun.LeftRightAngle, upDown = Editor.Sun.UpDownAngle;
                var colors = MeshColors();
                editor.Run(arrows[0], arrows[1]);
                // The first right arrow lowers the left-right angle by one degree, and the second
                // raises the up-down angle by one degree. Both are compared in radians to three
                // places.
                Assert.Equal(leftRight - MathHelper.ToRadians(1), Editor.Sun.LeftRightAngle, 3);
                Assert.Equal(upDown + MathHelper.ToRadians(1), Editor.Sun.UpDownAngle, 3);
                editor.Run(Enumerable.Repeat(arrows[0], 20).ToArray());
                // Turning the sun leaves the mesh colours unchanged until UpdateLighting relights
                // the model.
                Assert.Equal(colors, MeshColors());
                editor.Run("click UpdateLighting");
                Assert.NotEqual(colors, MeshColors());

                editor.Run("click MainMenu", "click Lighting");
                screen = editor.Screen();
                editor.Run(Enumerable.Range(0, 3).Select(i => "tap " + Centre(screen, "button image=ArrowRight", i)).ToArray());
                // One tap on each of the three right arrows leaves direct strength, ambient
                // strength and ambient base at these values.
                Assert.Equal(0.41f, Editor.Sun.DirectStrength, 3);
                Assert.Equal(0.61f, Editor.Sun.AmbientStrength, 3);
                Assert.Equal(0.21f, Editor.Sun.AmbientBase, 3);
                var label = Centre(screen, "text \"Background Color\"").Split(' ').Select(int.Parse).ToArray();
                editor.Run("tap " + (label[0] + 96 + 8 + 16) + " " + label[1]);
                editor.Run("tap " + InPicker<HuePicker>(0.5f, 0.5f), "tap " + InPicker<SaturationValuePicker>(0.9f, 0.1f), "click Select");
                // The picked background colour is fully opaque.
                Assert.Equal(255, Editor.BlockScene.BackgroundColor.A);
                AssertPicked(Editor.BlockScene.BackgroundColor, 178, 0.9f, 0.9f);
                colors = MeshColors();
                editor.Run("click Continue");
                Assert.DoesNotContain("Background Color", editor.Screen());
                // Closing the lighting menu with Continue relights the mesh, so its colours
                // differ.
                Assert.NotEqual(colors, MeshColors());
            }
        }

        /// <summary>
        /// Collects the colour of all four corners of every quad in the first vertex buffer. Vertex
        /// 4q + i is corner i of quad q.
        /// </summary>
        private static PixColor[] MeshColors()
        {
            var builder = Editor.Model.MeshBuilder;
            return Enumerable.Range(0, builder.NumQuads * 4).Select(i => builder.VertexBuffers[0].GetVertex(i).Color).ToArray();
        }

        /// <summary>Whether any quad of the model's mesh has corners of different colours.</summary>
        private static bool AnyShadedQuad()
        {
            // A quad counts as shaded when its four corner colours are not all the same.
            var builder = Editor.Model.MeshBuilder;
            return Enumerable.Range(0, builder.NumQuads).Any(q =>
                Enumerable.Range(0, 4).Select(i => builder.VertexBuffers[0].GetVertex(q * 4 + i).Color).Distinct().Count() > 1);
        }

        [Fact]
        public void AmbientOcclusionKeySwitchesShadingOffAndOn()
        {
            using (var editor = new TestEditor())
            {
                // Two blocks touching only along an edge, at (8, 0, 8) and (9, 1, 8), give ambient
                // occlusion a corner to darken.
                editor.Run("key Space", "key Right", "key PageUp", "key Space");
                Assert.Equal((1, 1), (Block(8, 0, 8), Block(9, 1, 8)));
                Assert.True(AnyShadedQuad());
                // With no selection active, key O toggles ambient occlusion between 0 and 0.5,
                // unlike the outline it makes in SelectionFillsSolidFacesAndEdgesOfABox.
                editor.Run("key O");
                Assert.Equal(0, Editor.Model.AmbientOcclusionStrength);
                Assert.False(AnyShadedQuad());
                editor.Run("key O");
                Assert.Equal(0.5f, Editor.Model.AmbientOcclusionStrength);
                Assert.True(AnyShadedQuad());
            }
        }
    }
}
