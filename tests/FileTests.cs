/*
 * These tests drive the block editor through TestEditor script lines (taps, keys, clicks, typing)
 * and then check the files on disk and the editor's static state. They cover saving and reopening
 * a model, the model browser with its folder listing, read errors and delete confirmations,
 * palette saving and loading, .vox import, every export entry, and direct checks of filename
 * sanitizing and entry sorting. A test either lets TestEditor create and delete its own temporary
 * save folder, or seeds one from NewFolder and deletes it itself after the editor is disposed.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BlockEdit;
using BlockLib;
using PixelEngine;
using StbImageSharp;
using Xunit;
using static Tests.TestEditor;

namespace Tests
{
    public class FileTests
    {
        /// <summary>
        /// Returns the lines of the current screen dump that begin with text, in screen order, so
        /// button lists can be compared in the order they are shown.
        /// </summary>
        private static string[] Lines(TestEditor editor, string text)
        {
            return editor.Screen().Split('\n').Where(l => l.StartsWith(text)).ToArray();
        }

        [Fact]
        public void SavedModelOpensWithItsBlocksPaletteCameraAndCursor()
        {
            using (var editor = new TestEditor())
            {
                // Selects colour 2 and places two blocks side by side; the camera direction
                // recorded later is whatever view the Shift Left and the wait leave behind.
                editor.Run("tap " + Swatch(2), "key Space", "key Right", "key Space", "key Shift Left", "wait 0.3");
                editor.Run("tap " + Swatch(5), "tap " + Swatch(5), "click Edit Color");
                // Point (0, 1) of the saturation-value square is its left edge at the bottom row,
                // so colour 5 becomes a colour that differs from the default palette, as the last
                // assertion confirms.
                editor.Run("tap " + InPicker<SaturationValuePicker>(0, 1), "click Select");
                var palette = (PixColor[])Editor.Model.Palette.Clone();

                Assert.Contains("Please enter a name", editor.Run("click MainMenu", "click Save Model As", "click SaveAs", "type ?*/", "screen"));
                Assert.Empty(Directory.GetFiles(editor.File("Models")));
                // The '!' is dropped from the typed name, so the file is saved as "My car.vmk".
                editor.Run("click Continue", "click SaveAs", "type My car!");
                Assert.True(File.Exists(editor.File("Models/My car.vmk")));
                Assert.Equal((9, 0, 8), (Editor.BlockScene.CursorX, Editor.BlockScene.CursorY, Editor.BlockScene.CursorZ));

                // A third block is placed one step further right, and Save Model writes over the
                // same file without asking for a name; reading the file back must then find three
                // blocks.
                editor.Run("key Right", "key Space", "click MainMenu", "click Save Model");
                Assert.Equal(3, BlockScene.LoadFromXml("Models/My car.vmk").Model.Blocks.SelectMany(p => p).SelectMany(r => r).Count(b => b > 0));
                // Deep copy of every row, so the snapshot keeps the saved blocks after New Model
                // replaces the editor's model.
                var blocks = Editor.Model.Blocks.Select(p => p.Select(r => (byte[])r.Clone()).ToArray()).ToArray();
                float cameraLeftRight = Editor.Camera.Forward.X;

                // An empty model with the default palette, so each value compared after reopening
                // can only have come from the file.
                editor.Run("click MainMenu", "click New Model", "click Create", "click Use Default");
                Assert.Equal(0, BlockCount());
                editor.Run("click MainMenu", "click Open Model", "click My car");
                Assert.Equal(blocks, Editor.Model.Blocks);
                Assert.Equal(palette, Editor.Model.Palette);
                // Cursor (10, 0, 8) is one step right of where it was at Save As, so the cursor
                // stored is the one from the second save.
                Assert.Equal((10, 0, 8), (Editor.CursorX, Editor.CursorY, Editor.CursorZ));
                Assert.Equal(cameraLeftRight, Editor.Camera.Forward.X, 3);
                // Without this, an unchanged colour 5 would make the palette comparison pass
                // without proving anything.
                Assert.NotEqual(palette[5], new BlockModel().Palette[5]);
            }
        }

        [Fact]
        public void ModelSelectorListsFoldersFirstAndDeletesAfterAsking()
        {
            // This folder is created here rather than by TestEditor, so the test deletes it itself
            // at the end.
            var data = NewFolder();
            Directory.CreateDirectory(Path.Combine(data, "Models", "Trucks", "Big"));
            File.WriteAllText(Path.Combine(data, "Models", "Trucks", "Big", "a.vmk"), "x");
            // Not XML at all, unlike damaged.vmk, which parses but holds inconsistent block data.
            File.WriteAllText(Path.Combine(data, "Models", "broken.vmk"), "not a model");
            // Run-length data for 5 blocks in a model of 1.
            File.WriteAllText(Path.Combine(data, "Models", "damaged.vmk"),
                "<BlockScene><Model><XSize>1</XSize><YSize>1</YSize><ZSize>1</ZSize><BlockDataRLE>BQE=</BlockDataRLE></Model></BlockScene>");
            File.WriteAllText(Path.Combine(data, "Models", "Alpha.vmk"), "x");
            File.WriteAllText(Path.Combine(data, "Models", "notes.txt"), "x");
            using (var editor = new TestEditor(data))
            {
                // The block placed first lets later checks show that a failed open leaves the
                // current model as it was.
                editor.Run("key Space", "click MainMenu", "click Open Model", "click New Folder", "type Vans");
                Assert.True(Directory.Exists(editor.File("Models/Vans")));
                // Takes the value inside text="..." from each button line, giving the entries in
                // the order they are shown.
                var entries = Lines(editor, "button text=").Select(l => Regex.Match(l, "text=\"([^\"]*)\"").Groups[1].Value).ToArray();
                // Folders come first with a "-> " prefix, then model names without their .vmk
                // extension; notes.txt is not listed, and SampleModels is present because startup
                // creates it.
                Assert.Equal(new[] { "-> SampleModels", "-> Trucks", "-> Vans", "Alpha", "broken", "damaged" }, entries);

                // Entering a folder shows its path relative to the save folder as the title, and
                // Back returns one level.
                editor.Run("click -> Trucks");
                Assert.Contains("text \"Models/Trucks\"", editor.Screen());
                editor.Run("click Back");
                Assert.Contains("text \"Models\"", editor.Screen());

                // An unreadable model shows a message and, after Continue, the earlier one-block
                // model is still open.
                editor.Run("click broken");
                Assert.Contains("The model could not be read.", editor.Screen());
                editor.Run("click Continue");
                Assert.Equal(1, BlockCount());
                Assert.Contains("The model could not be read.", editor.Run("click MainMenu", "click Open Model", "click damaged", "screen"));
                editor.Run("click Continue");
                Assert.Equal(1, BlockCount());

                editor.Run("click MainMenu", "click Open Model");
                var alpha = Centre(editor.Screen(), "button text=\"Alpha\"");
                // A long press (down, 0.7 seconds, up) brings up Delete File; answering No keeps
                // the file.
                editor.Run("down " + alpha, "wait 0.7", "up " + alpha, "click Delete File", "click No");
                Assert.True(File.Exists(editor.File("Models/Alpha.vmk")));
                editor.Run("down " + alpha, "wait 0.7", "up " + alpha, "click Delete File", "click Yes");
                Assert.False(File.Exists(editor.File("Models/Alpha.vmk")));

                var trucks = Centre(editor.Screen(), "button text=\"-> Trucks\"");
                // The same long press on a folder offers Delete Folder instead.
                Assert.Contains("text=\"Delete Folder\"", editor.Run("down " + trucks, "wait 0.7", "up " + trucks, "screen"));
                editor.Run("click Delete Folder", "click Yes");
                // Trucks still holds Big and its model, so deleting it removes a folder that is
                // not empty.
                Assert.False(Directory.Exists(editor.File("Models/Trucks")));
                Assert.DoesNotContain("Trucks", editor.Screen());
                // Back at the Models root closes the browser and returns to the editor.
                editor.Run("click Back");
                Assert.Contains("button name=Draw", editor.Screen());
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void PalettesAreSavedAndLoaded()
        {
            using (var editor = new TestEditor())
            {
                // Palettes are saved with the .vmk extension in their own Palettes folder.
                editor.Run("key Space", "click MainMenu", "click Save Palette", "click SaveAs", "type warm");
                Assert.True(File.Exists(editor.File("Palettes/warm.vmk")));
                var saved = (PixColor[])Editor.Model.Palette.Clone();

                editor.Run("tap " + Swatch(0), "tap " + Swatch(0), "click Edit Color");
                editor.Run("tap " + InPicker<SaturationValuePicker>(0, 1), "click Select");
                Assert.NotEqual(saved[0], Editor.Model.Palette[0]);
                // Colour of the first vertex of the mesh after the edit; the later check shows
                // that loading a palette rebuilds the mesh and does not only replace the palette
                // array.
                var dark = Editor.Model.MeshBuilder.VertexBuffers[0].GetVertex(0).Color;

                editor.Run("click MainMenu", "click Load Palette", "click warm");
                Assert.Equal(saved, Editor.Model.Palette);
                Assert.NotEqual(dark, Editor.Model.MeshBuilder.VertexBuffers[0].GetVertex(0).Color);

                // Load New creates the empty model with a saved palette in place of the default.
                editor.Run("click MainMenu", "click New Model", "click Create", "click Load New", "click warm");
                Assert.Equal(saved, Editor.Model.Palette);
                Assert.Equal(0, BlockCount());

                // A shorter palette replaces the first colours of a longer one; a block of colour 200 keeps its colour.
                var model = new BlockModel(2);
                model.Blocks[0][0][0] = 200;
                // Written in MagicaVoxel format as big.vox, so Import gives a palette longer than
                // the saved one.
                WriteImport(editor.DataPath, model);
                editor.Run("click MainMenu", "click Import", "click big.vox");
                var imported = Editor.Model.Palette;
                editor.Run("click MainMenu", "click Load Palette", "click warm");
                // The expected value assumes the saved palette has 16 entries: those 16 replace
                // the start and the imported colours from index 16 on stay.
                Assert.Equal(saved.Concat(imported.Skip(16)), Editor.Model.Palette);
                Assert.Equal(1, BlockCount());

                // A longer palette replaces the model's whole.
                var big = Editor.Model.Palette;
                editor.Run("click MainMenu", "click Save Palette", "click SaveAs", "type big");
                editor.Run("click MainMenu", "click New Model", "click Create", "click Load New", "click big");
                Assert.Equal(big, Editor.Model.Palette);
            }
        }

        [Fact]
        public void ImportOpensVoxFilesAndRefusesOtherFiles()
        {
            var data = NewFolder();
            Directory.CreateDirectory(Path.Combine(data, "ExportImport"));
            // A 3 x 4 x 5 model with two blocks and a changed palette colour, so the round trip
            // checks sizes, positions and colours.
            var model = new BlockModel(3, 4, 5);
            model.Blocks[2][3][4] = 7;
            model.Blocks[0][1][2] = 2;
            model.Palette[6] = new PixColor(1, 2, 3);
            using (var stream = File.Create(Path.Combine(data, "ExportImport", "other.vox")))
                VoxFileFormat.SaveFile(model, stream);
            // A .vox cut short before its voxels does not read.
            var bytes = File.ReadAllBytes(Path.Combine(data, "ExportImport", "other.vox"));
            // Keeps only the bytes before the first XYZI chunk id, so the header survives but the
            // voxel data is gone.
            File.WriteAllBytes(Path.Combine(data, "ExportImport", "cut.vox"), bytes.Take(System.Text.Encoding.ASCII.GetString(bytes).IndexOf("XYZI")).ToArray());
            File.WriteAllText(Path.Combine(data, "ExportImport", "notes.txt"), "not a model");
            using (var editor = new TestEditor(data))
            {
                editor.Run("key Space", "click MainMenu", "click Import");
                // Import lists files of any type, so notes.txt appears next to other.vox.
                Assert.Equal(2, Lines(editor, "button text=\"notes.txt\"").Length + Lines(editor, "button text=\"other.vox\"").Length);
                Assert.Contains("The file is not a .vox model.", editor.Run("click notes.txt", "screen"));
                editor.Run("click Continue");
                Assert.Equal(1, BlockCount());
                Assert.Contains("The file is not a .vox model.", editor.Run("click MainMenu", "click Import", "click cut.vox", "screen"));
                editor.Run("click Continue");
                Assert.Equal(1, BlockCount());

                editor.Run("click MainMenu", "click Import", "click other.vox");
                // A good .vox file opens with the same blocks and palette it was written from.
                Assert.Equal(model.Blocks, Editor.Model.Blocks);
                Assert.Equal(model.Palette, Editor.Model.Palette);
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void EveryExportWritesItsFilesUnderTheTypedName()
        {
            using (var editor = new TestEditor())
            {
                // Two blocks of colour 9 side by side, a small model whose vertex and face counts
                // are easy to check.
                editor.Run("tap " + Swatch(9), "key Space", "key Right", "key Space");
                var blocks = Editor.Model.Blocks;
                var exports = new[]
                {
                    "Export .vox", "Export .vox with Fixed Palette", "Export .ply", "Export Textured .ply",
                    "Export Textured .obj", "Export .fbx", "Export Textured .fbx",
                };
                for (int i = 0; i < exports.Length; i++)
                    editor.Run("click MainMenu", "click Export", "click " + exports[i], "click SaveAs", "type m" + i);
                string Read(string name) => File.ReadAllText(editor.File("ExportImport/" + name));

                // The textured exports share the fixed names Model.png and model.mtl, so seven
                // exports leave nine files.
                Assert.Equal(new[] { "m0.vox", "m1.vox", "m2.ply", "m3.ply", "m4.obj", "m5.fbx", "m6.fbx", "Model.png", "model.mtl" }.OrderBy(n => n),
                    Directory.GetFiles(editor.File("ExportImport")).Select(Path.GetFileName).OrderBy(n => n));
                // Two touching cubes hide their shared faces: 2 × 6 − 2 = 10 faces of 4 vertices
                // each give 40 vertices, matching the 40 v and 10 f lines of the .obj.
                Assert.Contains("element vertex 40", Read("m2.ply"));
                Assert.Contains("property float u", Read("m3.ply"));
                Assert.Equal((40, 10), (Regex.Matches(Read("m4.obj"), "^v ", RegexOptions.Multiline).Count, Regex.Matches(Read("m4.obj"), "^f ", RegexOptions.Multiline).Count));
                Assert.StartsWith("mtllib model.mtl", Read("m4.obj"));
                Assert.Contains("map_Kd Model.png", Read("model.mtl"));
                Assert.Contains("LayerElementColor", Read("m5.fbx"));
                Assert.Contains("RelativeFilename: \"Model.png\"", Read("m6.fbx"));
                var texture = ImageResult.FromMemory(File.ReadAllBytes(editor.File("ExportImport/Model.png")), ColorComponents.RedGreenBlueAlpha);
                // The texture written for the textured exports is 32 pixels wide.
                Assert.Equal(32, texture.Width);

                foreach (var vox in new[] { "m0.vox", "m1.vox" })
                {
                    // Each .vox export is imported into a fresh empty model and must give back the
                    // drawn blocks.
                    editor.Run("click MainMenu", "click New Model", "click Create", "click Use Default", "click MainMenu", "click Import", "click " + vox);
                    Assert.Equal(blocks, Editor.Model.Blocks);
                }
                // The last file imported is the fixed-palette export, whose palette has 256
                // entries.
                Assert.Equal(256, Editor.Model.Palette.Length);
            }
        }

        [Fact]
        public void SanitizedNamesKeepLettersDigitsSpaceDashUnderscoreAndDot()
        {
            // Leading and trailing spaces are trimmed and the characters / : * ? are dropped,
            // while letters, digits, dash, underscore and dot stay.
            Assert.Equal("my-car_2.v1", FileSelector.SanitizeFilename("  my-car_2.v1/:*?  "));
            // A name made only of disallowed characters, or null, gives the empty string, which
            // the save dialog treats as no name.
            Assert.Equal("", FileSelector.SanitizeFilename("<>|"));
            Assert.Equal("", FileSelector.SanitizeFilename(null));
        }

        [Fact]
        public void FoldersSortBeforeFilesThenByName()
        {
            var entries = new[]
            {
                new FileMetadata { FilePath = "b" }, new FileMetadata { FilePath = "zoo", IsDirectory = true },
                new FileMetadata { FilePath = "a" }, new FileMetadata { FilePath = "cars", IsDirectory = true },
            }.ToList();
            // Sorting uses FileMetadata's own comparison: folders first, then by name, and
            // ToString marks folders with "-> ".
            entries.Sort();
            Assert.Equal(new[] { "-> cars", "-> zoo", "a", "b" }, entries.Select(e => e.ToString()));
        }
    }
}
