using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BlockLib;
using Microsoft.Xna.Framework;
using PixelEngine;
using Xunit;

namespace Tests
{
    public class BlockLibTests
    {
        private static BlockModel TwoBlockModel()
        {
            var model = new BlockModel(4, 3, 2);
            model.Blocks[1][0][0] = 3;
            model.Blocks[2][0][0] = 5;
            return model;
        }

        [Fact]
        public void VmkBlockDataRoundTripsInRunLengthAndOldSparseForm()
        {
            var model = new BlockModel(20, 20, 20);
            model.Blocks[0][0][0] = 3;
            model.Blocks[5][6][7] = 2;
            model.Blocks[19][19][19] = 7;

            model.EncodeData();
            var runs = Convert.FromBase64String(model.BlockDataRLE);
            Assert.Equal(8000, Enumerable.Range(0, runs.Length / 2).Sum(i => runs[2 * i]));
            // The 2126 empty cells between the first two blocks are split at 255.
            Assert.Equal(new byte[] { 1, 3, 255, 0 }, runs.Take(4).ToArray());
            var decoded = new BlockModel { XSize = 20, YSize = 20, ZSize = 20, BlockDataRLE = model.BlockDataRLE };
            decoded.DecodeData();
            Assert.Equal(model.Blocks, decoded.Blocks);

            model.EncodeDataBak();
            Assert.Equal(3, model.NumBlocks);
            var old = new BlockModel { XSize = 20, YSize = 20, ZSize = 20, BlockData = model.BlockData, NumBlocks = 3 };
            old.DecodeData();
            Assert.Equal(model.Blocks, old.Blocks);
        }

        [Fact]
        public void VoxFileKeepsModelAndSceneInfo()
        {
            var scene = new BlockScene();
            var model = new BlockModel(3, 5, 7);
            model.Blocks[1][4][6] = 9;
            model.Blocks[2][0][3] = 16;
            model.Palette[8] = new PixColor(10, 20, 30);
            scene.SetModel(model, true);
            scene.CameraTargetPosition = new Vector3(1.5f, 2, 3);
            scene.CameraLeftRightRotation = 0.25f;
            scene.CameraUpDownRotation = -0.5f;
            scene.CameraDistance = 12;
            scene.Sun.SetRotation(0.3f, 0.6f);
            scene.Sun.DirectStrength = 0.7f;
            scene.Sun.AmbientStrength = 0.1f;
            scene.Sun.AmbientBase = 0.05f;
            scene.Sun.Size = 33;
            scene.BackgroundColor = new PixColor(1, 2, 3, 4);
            scene.RenderSettings.RenderAA = 7;
            scene.RenderSettings.RenderApertureSize = 0.02f;

            var stream = new MemoryStream();
            VoxFileFormat.SaveFile(scene, true, stream);
            var bytes = stream.ToArray();
            // The file's axes are X, depth, height.
            Assert.Equal("SIZE", Encoding.ASCII.GetString(bytes, 20, 4));
            Assert.Equal(new[] { 3, 7, 5 }, new[] { 32, 36, 40 }.Select(i => BitConverter.ToInt32(bytes, i)));

            var read = VoxFileFormat.ReadVoxFile(new MemoryStream(bytes), true);
            Assert.Equal(new[] { 3, 5, 7 }, new[] { read.Model.XSize, read.Model.YSize, read.Model.ZSize });
            Assert.Equal(model.Blocks, read.Model.Blocks);
            Assert.Equal(model.Palette, read.Model.Palette);
            Assert.Equal((1, 2, 3), (read.CursorX, read.CursorY, read.CursorZ));
            Assert.Equal(scene.CameraTargetPosition, read.CameraTargetPosition);
            Assert.Equal((0.25f, -0.5f, 12f), (read.CameraLeftRightRotation, read.CameraUpDownRotation, read.CameraDistance));
            Assert.Equal((0.3f, 0.6f), (read.Sun.LeftRightAngle, read.Sun.UpDownAngle));
            Assert.Equal((0.7f, 0.1f, 0.05f, 33f), (read.Sun.DirectStrength, read.Sun.AmbientStrength, read.Sun.AmbientBase, read.Sun.Size));
            Assert.Equal(scene.BackgroundColor, read.BackgroundColor);
            Assert.Equal((7, 0.02f), (read.RenderSettings.RenderAA, read.RenderSettings.RenderApertureSize));

            // Without scene info the camera is set up for the model instead.
            var plain = VoxFileFormat.ReadVoxFile(new MemoryStream(bytes), false);
            Assert.Equal(model.Blocks, plain.Model.Blocks);
            Assert.Equal(7 * 1.8f, plain.CameraDistance, 3);
        }

        [Fact]
        public void StreamThatIsNotVoxGivesSceneWithoutModel()
        {
            var scene = VoxFileFormat.ReadVoxFile(new MemoryStream(Encoding.ASCII.GetBytes("ply\nformat ascii 1.0\n")), true);
            Assert.NotNull(scene);
            Assert.Null(scene.Model);
        }

        private static int Count(string text, string pattern)
        {
            return Regex.Matches(text, pattern, RegexOptions.Multiline).Count;
        }

        private static int Header(string text, string name)
        {
            return int.Parse(Regex.Match(text, "^element " + name + " (\\d+)", RegexOptions.Multiline).Groups[1].Value);
        }

        private static int ListLength(string text, string field)
        {
            return Regex.Match(text, field + ": ([^\\n]*)").Groups[1].Value.Split(',').Length;
        }

        [Theory]
        [InlineData("ply")]
        [InlineData("textured ply")]
        [InlineData("textured obj")]
        [InlineData("fbx")]
        [InlineData("textured fbx")]
        [InlineData("vox")]
        [InlineData("magica vox")]
        public void ExportWritesTheVerticesAndFacesItStates(string format)
        {
            // Numbers are written with a decimal point whatever the machine's culture.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var model = TwoBlockModel();
            model.RenderMesh(new Pix3DScene(), new Sun());
            Assert.Equal(10, model.MeshBuilder.NumQuads);
            var stream = new MemoryStream();
            switch (format)
            {
                case "ply": VoxFileFormat.ExportPLYFile(model, stream); break;
                case "textured ply": VoxFileFormat.ExportTexturedPLYFile(model, 4, 64, stream); break;
                case "textured obj": VoxFileFormat.ExportTexturedOBJFile(model, 4, 64, stream); break;
                case "fbx": VoxFileFormat.ExportFBXFile(model, stream); break;
                case "textured fbx": VoxFileFormat.ExportTexturedFBXFile(model, 4, 64, stream); break;
                case "vox": VoxFileFormat.SaveFile(model, stream); break;
                case "magica vox": VoxFileFormat.ExportMagicaFile(model, stream); break;
            }
            var bytes = stream.ToArray();
            var text = Encoding.ASCII.GetString(bytes);
            switch (format)
            {
                case "ply":
                case "textured ply":
                    Assert.Equal((40, 10), (Header(text, "vertex"), Header(text, "face")));
                    var lines = text.Substring(text.IndexOf("end_header\n") + 11).Trim().Split('\n');
                    Assert.Equal(50, lines.Length);
                    Assert.All(lines.Take(40), line => Assert.Equal(format == "ply" ? 6 : 5, line.Split(' ').Length));
                    Assert.All(lines.Skip(40), line => Assert.Matches("^4( \\d+){4}$", line));
                    Assert.DoesNotContain(",", text);
                    break;
                case "textured obj":
                    Assert.Equal((40, 40, 10), (Count(text, "^v "), Count(text, "^vt "), Count(text, "^f ")));
                    Assert.DoesNotContain(",", text);
                    break;
                case "fbx":
                case "textured fbx":
                    Assert.Equal(120, ListLength(text, "Vertices"));
                    Assert.Equal(40, ListLength(text, "PolygonVertexIndex"));
                    Assert.Equal(10, Regex.Match(text, "PolygonVertexIndex: ([^\\n]*)").Groups[1].Value.Split(',').Count(i => int.Parse(i) < 0));
                    if (format == "fbx") Assert.Equal(160, ListLength(text, "Colors"));
                    else Assert.Equal(80, ListLength(text, "\tUV"));
                    break;
                default:
                    int xyzi = text.IndexOf("XYZI");
                    Assert.Equal(12, BitConverter.ToInt32(bytes, xyzi + 4));
                    Assert.Equal(2, BitConverter.ToInt32(bytes, xyzi + 12));
                    var read = VoxFileFormat.ReadVoxFile(new MemoryStream(bytes), false);
                    Assert.Equal(model.Blocks, read.Model.Blocks);
                    break;
            }
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void RayCasterFindsTheFirstBlockAndTheFaceItEnters()
        {
            var model = new BlockModel(5);
            model.Blocks[2][2][2] = 1;
            model.Blocks[2][2][4] = 1;
            var camera = new BlockEntityCamera
            {
                TargetPosition = new Vector3(2.5f, 2.5f, 2.5f),
                Distance = 20,
                ViewportWidth = 100,
                ViewportHeight = 100,
            };
            var caster = new BlockModelRayCaster(camera, 100, 100, model, 0, 0, 0, 4, 4, 4);
            int x, y, z;

            Assert.True(caster.CastRay(new Vector2(50, 50)));
            caster.GetPosition(out x, out y, out z);
            Assert.Equal((2, 2, 2), (x, y, z));
            Assert.Equal(new Vector3(0, 0, -1), caster.GetNormal());
            Assert.Equal(0, caster.GetEmissiveness());

            Assert.True(caster.CastRay(new Ray(new Vector3(2.5f, 9, 4.5f), new Vector3(0, -1, 0)), float.MaxValue));
            caster.GetPosition(out x, out y, out z);
            Assert.Equal((2, 2, 4), (x, y, z));
            Assert.Equal(new Vector3(0, 1, 0), caster.GetNormal());
            Assert.Equal(3f, caster.GetExactPosition().Y, 3);

            Assert.False(caster.CastRay(new Vector2(5, 5)));
            Assert.False(caster.CastRay(new Ray(new Vector3(2.5f, 9, 4.5f), new Vector3(0, -1, 0)), 5));
        }

        [Fact]
        public void RenderOfOneBlockShowsItsColourAndLeavesTheCornersTransparent()
        {
            using (new TestEditor())
            {
                var scene = new BlockScene();
                var model = new BlockModel(1);
                model.Blocks[0][0][0] = 1;
                scene.SetModel(model, true);
                scene.CameraTargetPosition = new Vector3(0.5f, 0.5f, 0.5f);
                scene.CameraDistance = 6;
                scene.Sun.DirectStrength = 0;
                scene.Sun.AmbientStrength = 0;
                scene.Sun.AmbientBase = 1;
                scene.RenderSettings.RenderAA = 2;
                scene.RenderSettings.RenderCastAA = 2;

                var renderer = new BlockRenderer { RenderWidth = 32, RenderHeight = 32 };
                renderer.StartRender(scene);
                var clock = Stopwatch.StartNew();
                while (!renderer.IsFinished() && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(10);

                Assert.Equal(4, renderer.SamplesSoFar);
                var centre = renderer.ColorData[16 + 16 * 32];
                var color = model.Palette[0];
                Assert.Equal((color.R, color.G, color.B, (byte)255), (centre.r, centre.g, centre.b, centre.a));
                foreach (var corner in new[] { 0, 31, 31 * 32, 32 * 32 - 1 })
                    Assert.Equal(0, renderer.ColorData[corner].a);
            }
        }

        [Fact]
        public void ModelTransformsMoveBlocksAsTheySay()
        {
            var model = new BlockModel(2, 3, 4);
            model.Blocks[0][1][3] = 1;
            model.Blocks[1][2][0] = 2;
            var start = new BlockModel(2, 3, 4) { Blocks = model.Blocks.Select(p => p.Select(r => (byte[])r.Clone()).ToArray()).ToArray() };

            model.RotateLeft();
            Assert.Equal((4, 3, 2), (model.XSize, model.YSize, model.ZSize));
            Assert.Equal(1, model.Blocks[0][1][0]);
            model.RotateRight();
            Assert.Equal(start.Blocks, model.Blocks);

            model.MirrorX();
            Assert.Equal(1, model.Blocks[1][1][3]);
            model.MirrorY();
            Assert.Equal(1, model.Blocks[1][1][3]);
            Assert.Equal(2, model.Blocks[0][0][0]);
            model.MirrorZ();
            Assert.Equal(1, model.Blocks[1][1][0]);
            Assert.Equal(2, model.Blocks[0][0][3]);

            model.Resize(1, 2, 5);
            Assert.Equal((1, 2, 5), (model.XSize, model.YSize, model.ZSize));
            Assert.Equal(2, model.Blocks[0][0][3]);
            Assert.Equal(1, model.Blocks.SelectMany(p => p).SelectMany(r => r).Count(b => b > 0));

            model.Scale(2);
            Assert.Equal((2, 4, 10), (model.XSize, model.YSize, model.ZSize));
            Assert.Equal(8, model.Blocks.SelectMany(p => p).SelectMany(r => r).Count(b => b == 2));
            Assert.Equal(2, model.Blocks[1][1][7]);

            model.ShrinkToUsedArea();
            Assert.Equal((2, 2, 2), (model.XSize, model.YSize, model.ZSize));
            Assert.All(model.Blocks.SelectMany(p => p).SelectMany(r => r), b => Assert.Equal(2, b));
        }

        [Fact]
        public void TextBecomesBlocksThroughTheEngineFont()
        {
            using (new TestEditor())
            {
                // The placeholder font image is blank white, so every glyph cell (6 x 8) is solid.
                var model = BlockModel.FromText(PixGame.Instance.GetFont("UnscaledFont"), "AB", 2, 4);
                Assert.Equal((12, 8, 2), (model.XSize, model.YSize, model.ZSize));
                for (int x = 0; x < 12; x++)
                    Assert.Equal(x < 11 ? 5 : 0, model.Blocks[x][7][1]);
            }
        }

        /// <summary>The quads whose indices do not all point at one vertex.</summary>
        private static Vector3[][] VisibleQuads(BlockModel model)
        {
            var buffer = model.MeshBuilder.VertexBuffers[0];
            return Enumerable.Range(0, model.MeshBuilder.NumQuads)
                .Where(q => Enumerable.Range(0, 6).Select(i => buffer.GetIndex(q * 6 + i)).Distinct().Count() > 1)
                .Select(q => Enumerable.Range(0, 4).Select(i => buffer.GetVertex(q * 4 + i).Position).ToArray())
                .ToArray();
        }

        [Fact]
        public void MeshFollowsBlocksAddedAndRemoved()
        {
            // Before RenderMesh has made the mesh, drawing and exporting a copy still work.
            var fresh = new BlockModel(2);
            fresh.Blocks[0][0][0] = 1;
            fresh.DrawMesh();
            Assert.Equal(6, fresh.CreateVertexColoredModel(new Pix3DScene(), new Sun()).NumQuads);

            var model = new BlockModel(4);
            model.RenderMesh(new Pix3DScene(), new Sun());
            Assert.Empty(VisibleQuads(model));

            model.UpdateBlock(1, 1, 1, 1);
            model.UpdateDirtyBlocks();
            Assert.Equal(6, VisibleQuads(model).Length);

            model.UpdateBlock(2, 1, 1, 2);
            model.UpdateDirtyBlocks();
            var quads = VisibleQuads(model);
            Assert.Equal(10, quads.Length);
            Assert.DoesNotContain(quads, q => q.All(v => v.X == 2));

            model.UpdateBlock(1, 1, 1, 0);
            model.UpdateDirtyBlocks();
            quads = VisibleQuads(model);
            Assert.Equal(6, quads.Length);
            Assert.All(quads.SelectMany(q => q), v => Assert.InRange(v.X, 2, 3));

            // An exported copy keeps its quads; later edits go to the live mesh.
            var exported = model.CreateVertexColoredModel(new Pix3DScene(), new Sun());
            model.UpdateBlock(0, 0, 0, 1);
            model.UpdateDirtyBlocks();
            Assert.Equal((6, 12), (exported.NumQuads, VisibleQuads(model).Length));
        }
    }
}
