using System;
using System.IO;
using System.Linq;
using BlockEdit;
using BlockLib;
using Example;
using Microsoft.Xna.Framework;
using PixelEngine;
using Xunit;

// The engine and the editor keep their state in statics, so one program runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The program started by the example's player on a save folder of its own.</summary>
    public sealed class TestEditor : IDisposable
    {
        private readonly bool ownsFolder;
        private readonly StringWriter output = new StringWriter();

        public TestEditor(string dataPath = null)
        {
            ownsFolder = dataPath == null;
            DataPath = dataPath ?? NewFolder();
            Player = new Player(DataPath, 960, 540, output);
            Player.Frame();
        }

        public string DataPath { get; private set; }
        public Player Player { get; private set; }
        public static BlockEditor Editor { get { return BlockEditor.Instance; } }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "blockedit-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs script lines and gives what they printed.</summary>
        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (var line in lines) Player.Run(line);
            return output.ToString();
        }

        public string Screen()
        {
            return Run("screen");
        }

        public string File(string path)
        {
            return Path.Combine(DataPath, path);
        }

        /// <summary>Writes the model as the MagicaVoxel file ExportImport/big.vox of a save folder, for Import.</summary>
        public static void WriteImport(string dataPath, BlockModel model)
        {
            Directory.CreateDirectory(Path.Combine(dataPath, "ExportImport"));
            using (var stream = System.IO.File.Create(Path.Combine(dataPath, "ExportImport", "big.vox")))
                VoxFileFormat.ExportMagicaFile(model, stream);
        }

        /// <summary>"X Y": the window pixel where a world point is seen now.</summary>
        public static string At(float x, float y, float z)
        {
            var camera = Editor.Camera;
            var clip = Vector4.Transform(new Vector4(x, y, z, 1), camera.GetViewMatrix() * camera.GetProjectionMatrix());
            float scale = PixGame.ScreenScale;
            return (int)((clip.X / clip.W + 1) / 2 * PixGame.Instance.ScreenWidth * scale) + " " +
                (int)((1 - clip.Y / clip.W) / 2 * PixGame.Instance.ScreenHeight * scale);
        }

        /// <summary>"X Y": the window pixel of the middle of a palette swatch on the page shown.</summary>
        public static string Swatch(int index)
        {
            var layout = Editor.PaletteInterface.ContentLayout;
            float scale = PixGame.ScreenScale;
            return (int)((layout.Offset.X + 12 * (index % 4) + 6) * scale) + " " + (int)((layout.Offset.Y + 12 * (index / 4) + 6) * scale);
        }

        /// <summary>"X Y": the middle of the index-th element whose screen line starts so.</summary>
        public static string Centre(string screen, string start, int index = 0)
        {
            var line = screen.Split('\n').Where(l => l.StartsWith(start)).ElementAt(index);
            var rect = line.Substring(line.LastIndexOf(' ') + 1).Split(',').Select(int.Parse).ToArray();
            return (rect[0] + rect[2] / 2) + " " + (rect[1] + rect[3] / 2);
        }

        /// <summary>"X Y" of a point in the colour picker's square or hue strip, from 0 to 1 across its content.</summary>
        public static string InPicker<T>(float x, float y) where T : UIElement
        {
            var layout = PixGame.Instance.UserInterface.VisibleElements().OfType<T>().First().ContentLayout;
            float scale = PixGame.ScreenScale;
            return (int)((layout.Offset.X + Math.Min(x * layout.Width, layout.Width - 1)) * scale) + " " +
                (int)((layout.Offset.Y + Math.Min(y * layout.Height, layout.Height - 1)) * scale);
        }

        /// <summary>A colour's hue (degrees), saturation and brightness, each to within one step of the picker's 64-pixel strip and square.</summary>
        public static void AssertPicked(PixColor color, float hue, float saturation, float brightness)
        {
            float h, s, b;
            color.GetHSV(out h, out s, out b);
            Assert.InRange(h * 360, hue - 360 / 64f, hue + 360 / 64f);
            Assert.InRange(s, saturation - 1 / 64f, saturation + 1 / 64f);
            Assert.InRange(b, brightness - 1 / 64f, brightness + 1 / 64f);
        }

        public static int Block(int x, int y, int z)
        {
            return Editor.Model.Blocks[x][y][z];
        }

        public static int BlockCount()
        {
            return Editor.Model.Blocks.SelectMany(p => p).SelectMany(r => r).Count(b => b > 0);
        }

        /// <summary>Fills a 4 x 1 x 4 floor of colour 1 from (5, 0, 8) to (8, 0, 11) with the Select tool.</summary>
        public static readonly string[] Floor =
        {
            "click Select", "key Space", "key Left", "key Left", "key Left", "key Up", "key Up", "key Up", "click SelectionFill",
        };

        public void Dispose()
        {
            if (ownsFolder) Directory.Delete(DataPath, true);
        }
    }
}
