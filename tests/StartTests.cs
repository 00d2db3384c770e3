/*
 * These tests start the editor and check its first screen, what the first start does to a save
 * folder, and that settings survive a restart. The start test reads the tool and pad buttons and
 * the empty 16 x 16 x 16 model, then switches to the Select tool. The first-start test seeds a
 * folder with .vox files, a bad .vox and an edited sample, then checks which files are created,
 * kept or replaced. The settings test runs two editors one after the other on the same folder.
 */
using System.IO;
using System.Linq;
using BlockEdit;
using BlockLib;
using PixelEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheEditorAndToolButtonsSwitchTools()
        {
            using (var editor = new TestEditor())
            {
                var screen = editor.Screen();
                foreach (var tool in new[] { "Draw", "Select", "Paint", "Sun" })
                    Assert.Contains("button name=" + tool + " ", screen);
                // On start Draw is the pressed tool.
                Assert.Contains("button name=Draw image=ToolModeDraw pressed", screen);
                foreach (var pad in new[] { "Out", "Up", "In", "Left", "Down", "Right", "ToolMainAction" })
                    Assert.Contains("button name=" + pad + " ", screen);
                Assert.Contains("image at 832,32,96,96", screen);
                Assert.Equal((16, 16, 16), (TestEditor.Editor.Model.XSize, TestEditor.Editor.Model.YSize, TestEditor.Editor.Model.ZSize));
                Assert.Equal(0, TestEditor.BlockCount());
                Assert.True(TestEditor.Editor.Model.IsInBounds(TestEditor.Editor.CursorX, TestEditor.Editor.CursorY, TestEditor.Editor.CursorZ));

                // Switching to Select shows its title and cut button and hides the draw-mode
                // buttons.
                screen = editor.Run("click Select", "screen");
                Assert.IsType<SelectTool>(TestEditor.Editor.CurrentEditTool);
                Assert.Contains("text \"Select Tool\"", screen);
                Assert.Contains("button name=SelectionCut", screen);
                Assert.DoesNotContain("image=DrawModeAdd", screen);
            }
        }

        [Fact]
        public void FirstStartMakesFoldersCopiesSamplesAndConvertsVoxModels()
        {
            var data = TestEditor.NewFolder();
            var voxModel = new BlockModel(2, 3, 4);
            voxModel.Blocks[1][2][3] = 6;
            // A folder named Sub.vox holds a .vox file, so conversion has to walk into folders,
            // even one whose name ends in .vox.
            Directory.CreateDirectory(Path.Combine(data, "Models", "Sub.vox"));
            foreach (var path in new[] { "Models/car.vox", "Models/Sub.vox/boat.vox" })
                using (var stream = File.Create(Path.Combine(data, path)))
                    VoxFileFormat.SaveFile(voxModel, stream);
            // Not vox data, so it must be left unconverted.
            File.WriteAllText(Path.Combine(data, "Models/fake.vox"), "not vox data");
            Directory.CreateDirectory(Path.Combine(data, "Models/SampleModels/Scenes"));
            // A sample file already present with changed content must not be overwritten by the
            // sample copy.
            File.WriteAllText(Path.Combine(data, "Models/SampleModels/Scenes/Dots.vmk"), "edited");

            using (var editor = new TestEditor(data))
            {
                Assert.True(Directory.Exists(editor.File("Palettes")));
                var samples = Directory.GetFiles(editor.File("Models/SampleModels"), "*.vmk", SearchOption.AllDirectories);
                // The full sample set holds 25 .vmk files, the edited one among them.
                Assert.Equal(25, samples.Length);
                Assert.True(File.Exists(editor.File("Models/SampleModels/MikesMetroMinis/Vehicles/vehpolice1.vmk")));
                Assert.Equal("edited", File.ReadAllText(editor.File("Models/SampleModels/Scenes/Dots.vmk")));

                // A .vox that does not convert stays; the rest are replaced by .vmk files beside them.
                Assert.Equal(new[] { editor.File("Models/fake.vox") }, Directory.GetFiles(editor.File("Models"), "*.vox", SearchOption.AllDirectories));
                Assert.False(File.Exists(editor.File("Models/fake.vmk")));
                foreach (var path in new[] { "Models/car.vmk", "Models/Sub.vox/boat.vmk" })
                {
                    // Each converted model keeps the 2 x 3 x 4 size and the one block of the
                    // source.
                    var scene = BlockScene.LoadFromXml(path);
                    Assert.Equal((2, 3, 4), (scene.Model.XSize, scene.Model.YSize, scene.Model.ZSize));
                    Assert.Equal(voxModel.Blocks, scene.Model.Blocks);
                }
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void SettingsAreLoadedAtStartAndSavedAtQuit()
        {
            var data = TestEditor.NewFolder();
            using (var editor = new TestEditor(data))
            {
                // The resolution typed is kept even though the dialog is then closed with Cancel.
                editor.Run("click MainMenu", "click Render", "click Change", "type 96x54", "click Cancel");
                // Nothing is written to SaveState.txt yet; quitting writes it.
                Assert.False(File.Exists(editor.File("SaveState.txt")));
                editor.Run("quit");
            }
            // A second editor on the same folder must read the width and height back and show them
            // in the dialog.
            using (var editor = new TestEditor(data))
            {
                int width = 0, height = 0;
                PixSaveState.TryGetInt("RenderWidth", ref width);
                PixSaveState.TryGetInt("RenderHeight", ref height);
                Assert.Equal((96, 54), (width, height));
                Assert.Contains("Render Resolution: 96x54", editor.Run("click MainMenu", "click Render", "screen"));
            }
            Directory.Delete(data, true);
        }
    }
}
