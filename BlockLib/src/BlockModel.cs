/*
 * Holds a voxel grid of byte color indices and turns it into meshes, serialized text and
 * transformed copies. A cell value of 0 is empty, and a value v above 0 is drawn with Palette[v -
 * 1]. RenderMesh rebuilds the whole vertex-colored mesh through AddAllBlocks and records each
 * block's first quad index in quadOffsets. Edits go through UpdateBlock, which marks the old quads
 * of the block and its filled neighbors as degenerate and queues the new values in dirtyBlocks.
 * DrawMesh then calls UpdateDirtyBlocks, which writes the queue into the grid and re-adds those
 * blocks through AddBlock, reusing freed quad runs. EncodeData and DecodeData move the grid to and
 * from a run-length, Base64 string, since Blocks itself is not XML-serialized.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PixelEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace BlockLib
{
    /// <summary>
    /// Blocks is indexed [x][y][z], and its three sizes are kept in XSize, YSize and ZSize. Every
    /// method that replaces the array sets the size fields only after copying, because the copy
    /// loops still read the old sizes.
    /// </summary>
    public class BlockModel
    {
        /// <summary>
        /// Fixed array containing the normals of each face. (Z-,Z+,X-,X+,Y+,Y-)
        /// </summary>
        static Vector3[] FaceNormals;

        /// <summary>
        /// Packs three byte coordinates into one int key for quadOffsets and dirtyBlocks. Each axis
        /// gets 8 bits, so (1, 2, 3) becomes 1 + 512 + 196608 = 197121. Callers cast int
        /// coordinates to byte, so keys are only distinct while every coordinate is below 256.
        /// </summary>
        public static int GetHashCode(byte x, byte y, byte z)
        {
            // y is shifted into bits 8 to 15 and z into bits 16 and up, so the three parts never
            // overlap.
            return x + (y << 8) + (z << 16);
        }

        /// <summary>
        /// Reverses GetHashCode. For 197121, x is 197121 &amp; 0xFF = 1, y is (197121 &gt;&gt; 8)
        /// &amp; 0xFF = 2, and z is 197121 &gt;&gt; 16 = 3.
        /// </summary>
        public static void GetIndicesFromHashCode(int hashCode, out int x, out int y, out int z)
        {
            x = hashCode & 0xFF;
            y = (hashCode >> 8) & 0xFF;
            // z is not masked because it holds every bit above bit 15.
            z = hashCode >> 16;
        }

        /// <summary>
        /// The grid is excluded from XML. Its content travels through BlockDataRLE or BlockData
        /// together with the three size fields, and DecodeData rebuilds Blocks from them.
        /// </summary>
        [XmlIgnore]
        public byte[][][] Blocks;

        /// <summary>
        /// Must match the first dimension of Blocks. CreateByteArray, DecodeData and the index math
        /// in DecodeData all depend on it.
        /// </summary>
        public int XSize;

        public int YSize;

        public int ZSize;

        // vertex indices after mesh is created,
        // to speed up partial replacement of blocks.
        Dictionary<int, int> quadOffsets = new Dictionary<int, int>();

        // Collection of indices used to mark quads that can be removed because
        // they are not visible or have been replaced by other blocks.
        [XmlIgnore]
        public Stack<int>[] DegenerateBlocks;

        // block that have been replaced by other blocks, waiting to be replaced by new blocks.
        Dictionary<int, byte> dirtyBlocks = new Dictionary<int, byte>();

        // blocks that have been changed without adding other blocks.
        Dictionary<int, byte> justReplaceBlocks = new Dictionary<int, byte>();


        /// <summary>
        /// Per-face light factors, indexed in the same order as FaceNormals (Z-, Z+, X-, X+, Y+,
        /// Y-). RenderMesh and CreateVertexColoredModel fill this array, and AddAllBlocks and
        /// AddBlock read it. Later incremental AddBlock calls therefore use whichever of the two
        /// methods wrote it last.
        /// </summary>
        float[] lightIntensity = new float[6];

        /// <summary>
        /// Vertex factor used when both edge neighbors of a corner are filled. It is set to 1 -
        /// AmbientOcclusionStrength.
        /// </summary>
        float ambientOcclusion3;
        /// <summary>
        /// Darkening subtracted for each filled neighbor in GetAO. It is set to
        /// AmbientOcclusionStrength / 3, so a strength of 0.5 gives about 0.1667 per neighbor.
        /// </summary>
        float ambientOcclusion1;

        /// <summary>
        /// The builder that quads are written to. It is normally MeshBuilder, but it points at a
        /// standalone VertexColoredQuadModel while CreateVertexColoredModel fills one.
        /// </summary>
        IVertexColorQuadMeshBuilder vertexColoredMeshBuilder;
        /// <summary>
        /// When true, AddAllBlocks adds one to vertexColoredNumQuads for each visible face instead
        /// of emitting quads.
        /// </summary>
        bool countOnly;
        /// <summary>
        /// Quad total from the counting pass, used to size the model in CreateVertexColoredModel.
        /// </summary>
        int vertexColoredNumQuads;
        /// <summary>
        /// The model DoCreateTexturedQuadModel writes into during its filling pass.
        /// CreateTexturedQuadModel sets it.
        /// </summary>
        TexturedQuadModel texturedQuadModel;
        /// <summary>
        /// Atlas cell size in pixels: the sample size plus a 1-pixel border on each side.
        /// </summary>
        int tileSize;
        /// <summary>
        /// Number of atlas tiles in one row, computed as textureSize / tileSize.
        /// </summary>
        int numPerRow;
        /// <summary>
        /// Width and height in pixels of the sampled area inside one tile.
        /// </summary>
        int uvSize;
        /// <summary>
        /// Atlas width in pixels. It is also used as the height when normalizing V.
        /// </summary>
        int textureSize;

        /// <summary>
        /// Fills FaceNormals once. Its index order is the face order used by lightIntensity, by
        /// every face loop, and by the run of quads each block owns.
        /// </summary>
        static BlockModel()
        {
            // Each normal is paired with the light factor of the same index, as in DrawBlock and
            // RenderMesh: intensity grows with the dot product of -sun.Forward and the normal.
            FaceNormals = new Vector3[6];

            // Z-
            FaceNormals[0] = new Vector3(0, 0, -1);

            // Z+
            FaceNormals[1] = new Vector3(0, 0, 1);

            // X-
            FaceNormals[2] = new Vector3(-1, 0, 0);

            // X+
            FaceNormals[3] = new Vector3(1, 0, 0);

            // Y+
            FaceNormals[4] = new Vector3(0, 1, 0);

            // Y-
            FaceNormals[5] = new Vector3(0, -1, 0);
        }

        /// <summary>
        /// Sets up the state every other constructor builds on: six free-run stacks, a 16-color
        /// palette and the default occlusion strength. It allocates no grid.
        /// </summary>
        public BlockModel()
        {
            // Stack k holds the first quad index of freed runs that are k + 1 quads long. Both
            // DegenerateBlock and AddBlock index the stacks by face count - 1, so runs are only
            // reused by blocks with the same number of visible faces.
            DegenerateBlocks = new Stack<int>[6];
            for (int i = 0; i < 6; i++)
            {
                DegenerateBlocks[i] = new Stack<int>();
            }

            // There are 16 entries, so cell values 1 to 16 have a color.
            Palette = new PixColor[16];
            Palette[0] = new PixColor(20, 12, 28);
            Palette[1] = new PixColor(68, 36, 52);
            Palette[2] = new PixColor(48, 52, 109);
            Palette[3] = new PixColor(78, 74, 78);
            Palette[4] = new PixColor(133, 76, 48);
            Palette[5] = new PixColor(52, 101, 36);
            Palette[6] = new PixColor(208, 70, 72);
            Palette[7] = new PixColor(117, 113, 97);
            Palette[8] = new PixColor(89, 125, 206);
            Palette[9] = new PixColor(210, 125, 44);
            Palette[10] = new PixColor(133, 149, 161);
            Palette[11] = new PixColor(109, 170, 44);
            Palette[12] = new PixColor(210, 170, 153);
            Palette[13] = new PixColor(109, 194, 202);
            Palette[14] = new PixColor(218, 212, 94);
            Palette[15] = new PixColor(222, 238, 214);

            // After the reversal the last color listed becomes Palette[0]. A cell value of 1 is
            // therefore drawn as (222, 238, 214), and a value of 16 as (20, 12, 28).
            Array.Reverse(Palette);

            // Goes through the property setter, so ambientOcclusion3 becomes 0.5 and
            // ambientOcclusion1 becomes about 0.1667.
            AmbientOcclusionStrength = 0.5f;
        }

        /// <summary>
        /// Creates an empty cube-shaped grid with the same size on all three axes.
        /// </summary>
        public BlockModel(int size)
            : this(size, size, size)
        {
        }

        /// <summary>
        /// Runs the parameterless constructor first for the stacks and palette, then allocates an
        /// all-empty grid of the given sizes.
        /// </summary>
        public BlockModel(int xSize, int ySize, int zSize)
            : this()
        {
            XSize = xSize;
            YSize = ySize;
            ZSize = zSize;

            Blocks = CreateByteArray(XSize, YSize, ZSize);
        }

        /// <summary>
        /// Builds a jagged [x][y][z] array. The runtime zero-fills each innermost array, so every
        /// cell starts empty.
        /// </summary>
        static byte[][][] CreateByteArray(int xSize, int ySize, int zSize)
        {
            var blocks = new byte[xSize][][];
            for (int x = 0; x < xSize; x++)
            {
                blocks[x] = new byte[ySize][];
                for (int y = 0; y < ySize; y++)
                {
                    blocks[x][y] = new byte[zSize];
                }
            }
            return blocks;
        }

        /// <summary>
        /// Builds a flat slab of text. The first loop measures the total glyph width and the
        /// tallest glyph, and the second copies each opaque font pixel into a column of blocks
        /// along z, through the whole depth.
        /// </summary>
        public static BlockModel FromText(PixFont font, string text, int depth, byte color)
        {
            int maxHeight = 0;
            int width = 0;

            // Pixel data is fetched once and then read per pixel by PixImageGen.GetTexturePixel,
            // using the font image's offsets and the glyph rectangle.
            var texData = font.FontImage.GetData();

            foreach (char c in text)
            {
                var glyphRect = font.GetGlyph(c);
                // The width is the sum of full glyph widths, while the placement loop below
                // advances by width - 1 per glyph.
                width += glyphRect.Width;
                maxHeight = Math.Max(maxHeight, glyphRect.Height);
            }

            // The size is width × tallest glyph × depth, and all cells start empty.
            var bm = new BlockModel(width, maxHeight, depth);

            int left = 0;
            int row = 0;
            foreach (char c in text)
            {
                var glyphRect = font.GetGlyph(c);

                for (int x = 0; x < glyphRect.Width; x++)
                {
                    for (int y = 0; y < glyphRect.Height; y++)
                    {
                        var pix = PixImageGen.GetTexturePixel(texData, font.FontImage.ActualWidth, font.FontImage.XOffset + x + glyphRect.X, font.FontImage.YOffset + y + glyphRect.Y);
                        // Only pixels with alpha above 0 create blocks, so transparent font
                        // background stays empty.
                        if (pix.A > 0)
                        {
                            for (int z = 0; z < depth; z++)
                            {
                                // Image rows run downward and model y runs upward, so the row is
                                // flipped within the glyph's own height. For a 5-tall glyph, pixel
                                // row 0 lands at y = 4. The stored value is color + 1 because 0
                                // means empty.
                                bm.Blocks[left + x][glyphRect.Height - 1 - (row + y)][z] = (byte)(color + 1);
                            }
                        }
                    }
                }

                // Consecutive glyphs share one column. With two 5-wide glyphs the second starts at
                // x = 4, so only x 0 to 8 of the 10-wide model can be filled.
                left += glyphRect.Width - 1;
            }
            return bm;
        }

        /// <summary>
        /// Adds a lit box to a mesh builder. Corners sit at center ± the size arguments, so xSize,
        /// ySize and zSize are half extents. Each face gets one flat color and no occlusion.
        /// </summary>
        public static void DrawBlock(VertexColorQuadMeshBuilder meshBuilder, Vector3 center, float xSize, float ySize, float zSize, PixColor baseColor, Sun sun)
        {
            float[] lightIntensity = new float[6];
            for (int i = 0; i < 6; i++)
            {
                // Each face starts from the sun's ambient terms.
                lightIntensity[i] = sun.AmbientBase + sun.AmbientStrength;
                // The direct term uses the dot product of the reversed sun direction and the face
                // normal, floored at 0. With sun.Forward = (0, -1, 0), the top face gets the full
                // DirectStrength, while the bottom and sides get none.
                lightIntensity[i] += Math.Max(Vector3.Dot(-sun.Forward, FaceNormals[i]), 0) * sun.DirectStrength;
                lightIntensity[i] = lightIntensity[i].Saturate();
            }

            // The six quads follow FaceNormals order, so lightIntensity[i] colors face i.
            var color = baseColor * lightIntensity[0];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, -zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[1];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[2];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, -zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[3];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[4];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, -zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[5];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(-xSize, -ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, -zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, -ySize, zSize) + center,
                Color = color
            });
        }

        /// <summary>
        /// Same face order and lighting as DrawBlock, but center is the minimum corner. The box
        /// spans center to center + (xSize, ySize, zSize), so the sizes are full extents here.
        /// </summary>
        public static void DrawCornerOffsetBlock(VertexColorQuadMeshBuilder meshBuilder, Vector3 center, float xSize, float ySize, float zSize, PixColor baseColor, Sun sun)
        {
            float[] lightIntensity = new float[6];
            for (int i = 0; i < 6; i++)
            {
                lightIntensity[i] = sun.AmbientBase + sun.AmbientStrength;
                lightIntensity[i] += Math.Max(Vector3.Dot(-sun.Forward, FaceNormals[i]), 0) * sun.DirectStrength;
                lightIntensity[i] = lightIntensity[i].Saturate();
            }

            var color = baseColor * lightIntensity[0];

            meshBuilder.AddQuad(new VertexPositionColor
            {

                Position = new Vector3(0, 0, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, ySize, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, 0) + center,
                Color = color
            });

            color = baseColor * lightIntensity[1];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, 0, zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[2];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(0, 0, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, ySize, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, 0, 0) + center,
                Color = color
            });

            color = baseColor * lightIntensity[3];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, zSize) + center,
                Color = color
            });

            color = baseColor * lightIntensity[4];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(0, ySize, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, ySize, 0) + center,
                Color = color
            });

            color = baseColor * lightIntensity[5];

            meshBuilder.AddQuad(new VertexPositionColor
            {
                Position = new Vector3(0, 0, zSize) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(0, 0, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, 0) + center,
                Color = color
            },
            new VertexPositionColor
            {
                Position = new Vector3(xSize, 0, zSize) + center,
                Color = color
            });
        }

        /// <summary>
        /// Writes the sparse format: one 4-byte record (x, y, z, value) per filled cell, Base64
        /// encoded into BlockData. For a single block of value 5 at (2, 0, 1), the bytes are [2, 0,
        /// 1, 5] and NumBlocks is 1.
        /// </summary>
        public void EncodeDataBak()
        {
            // The first pass only counts filled cells. NumBlocks sizes the byte array here and
            // later tells DecodeDataOld how many records to read.
            NumBlocks = 0;
            for (int x = 0; x < XSize; x++)
                for (int y = 0; y < YSize; y++)
                    for (int z = 0; z < ZSize; z++)
                    {
                        if (Blocks[x][y][z] > 0)
                            NumBlocks++;
                    }
            var bytes = new byte[NumBlocks * 4];
            int writeI = 0;
            for (int x = 0; x < XSize; x++)
                for (int y = 0; y < YSize; y++)
                    for (int z = 0; z < ZSize; z++)
                    {
                        if (Blocks[x][y][z] > 0)
                        {
                            // Coordinates are stored as single bytes, so this format only holds
                            // positions up to 255 per axis.
                            bytes[writeI++] = (byte)x;
                            bytes[writeI++] = (byte)y;
                            bytes[writeI++] = (byte)z;
                            bytes[writeI++] = Blocks[x][y][z];
                        }
                        
                    }
            BlockData = Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Run-length encodes every cell, empty ones included, in x, then y, then z order (z
        /// changes fastest). Each run is stored as a (count, value) byte pair. DecodeData relies on
        /// this exact order to rebuild coordinates.
        /// </summary>
        public void EncodeData()
        {
            using (var ms = new MemoryStream())
            {
                byte lastB = 0;
                byte count = 0;
                for (int x = 0; x < XSize; x++)
                    for (int y = 0; y < YSize; y++)
                        for (int z = 0; z < ZSize; z++)
                        {
                            // A count of 0 means no run is open: at the very start, or right after
                            // a full run was flushed.
                            if (count == 0)
                            {
                                lastB = Blocks[x][y][z];
                                count = 1;
                            }
                            else
                            {
                                if (Blocks[x][y][z] == lastB)
                                {
                                    count++;
                                    // The count is a byte, so a run is flushed at 255. For
                                    // example, 300 empty cells in a row become (255, 0) then (45,
                                    // 0).
                                    if (count == 255)
                                    {
                                        // write
                                        ms.WriteByte(count);
                                        ms.WriteByte(lastB);
                                        count = 0;
                                    }
                                }
                                else
                                {
                                    // write
                                    ms.WriteByte(count);
                                    ms.WriteByte(lastB);
                                    lastB = Blocks[x][y][z];
                                    count = 1;
                                }
                            }

                        }
                // Flushes the run still open when the loops end. It is skipped only when the last
                // run had just been flushed at 255.
                if (count > 0)
                {
                    ms.WriteByte(count);
                    ms.WriteByte(lastB);
                }
                // Base64 makes the bytes fit in the XML string property.
                BlockDataRLE = Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Rebuilds Blocks from BlockDataRLE, or from the sparse BlockData format when no RLE
        /// string is present. XSize, YSize and ZSize must already hold the encoded sizes.
        /// </summary>
        public void DecodeData()
        {
            if (string.IsNullOrEmpty(BlockDataRLE))
            {
                DecodeDataOld();
                return;
            }
            Blocks = CreateByteArray(XSize, YSize, ZSize);
            var bytes = Convert.FromBase64String(BlockDataRLE);
            int readI = 0;
            // One x slice holds YSize × ZSize cells, which turns the running cell number back into
            // coordinates.
            int size = YSize * ZSize;
            for (int r = 0; r < bytes.Length; r += 2)
            {
                var count = bytes[r];
                var blk = bytes[r + 1];

                // n is a byte but count is at most 255, so the loop ends when n reaches count.
                for (byte n = 0; n < count; n++)
                {
                    // This reverses the x, y, z order of EncodeData. For sizes 4 × 3 × 2, size is
                    // 6, and readI = 13 gives x = 2, y = (13 % 6) / 2 = 0 and z = 13 % 2 = 1.
                    var x = readI / size;
                    var y = (readI % size) / ZSize;
                    var z = readI % ZSize;

                    Blocks[x][y][z] = blk;
                    readI++;
                }
            }
            // The string is dropped once decoded, so a later DecodeData call finds it empty and
            // takes the sparse path.
            BlockDataRLE = null;
        }

        /// <summary>
        /// Reads NumBlocks records of (x, y, z, value) from BlockData into a fresh grid. NumBlocks
        /// must match the record count written by EncodeDataBak.
        /// </summary>
        public void DecodeDataOld()
        {
            Blocks = CreateByteArray(XSize, YSize, ZSize);
            var bytes = Convert.FromBase64String(BlockData);
            int readI = 0;
            for (int i = 0; i < NumBlocks; i++)
            {
                var x = bytes[readI++];
                var y = bytes[readI++];
                var z = bytes[readI++];
                var blk = bytes[readI++];

                Blocks[x][y][z] = blk;
            }
            // free encoded data to save memory
            BlockData = null;
        }

        /// <summary>
        /// Releases the builder's mesh if a builder was ever created.
        /// </summary>
        public void FreeMesh()
        {
            if(MeshBuilder != null) MeshBuilder.FreeMesh();
        }

        /// <summary>
        /// Copies the overlap of the old and new grids at the low corner. Growing adds empty cells
        /// on the high side of each axis, and shrinking drops cells beyond the new size.
        /// quadOffsets and the mesh are left as they are.
        /// </summary>
        public void Resize(int newXSize, int newYSize, int newZSize)
        {
            var blocks = CreateByteArray(newXSize, newYSize, newZSize);
            for (int x = 0; x < Math.Min(XSize, newXSize); x++)
            {
                for (int y = 0; y < Math.Min(YSize, newYSize); y++)
                {
                    for (int z = 0; z < Math.Min(ZSize, newZSize); z++)
                    {
                        blocks[x][y][z] = Blocks[x][y][z];
                    }
                }
            }
            Blocks = blocks;

            XSize = newXSize;
            YSize = newYSize;
            ZSize = newZSize;
        }

        /// <summary>
        /// Map each block to scaleFactor^3 blocks.
        /// </summary>
        public void Scale(int scaleFactor)
        {
            // Every old cell becomes a block of scaleFactor³ cells. With a factor of 2, new cell
            // (3, 1, 0) reads old cell (1, 0, 0) through integer division.
            int newXSize = XSize * scaleFactor;
            int newYSize = YSize * scaleFactor;
            int newZSize = ZSize * scaleFactor;
            var blocks = CreateByteArray(newXSize, newYSize, newZSize);
            for (int x = 0; x < newXSize; x++)
            {
                for (int y = 0; y < newYSize; y++)
                {
                    for (int z = 0; z < newZSize; z++)
                    {
                        blocks[x][y][z] = Blocks[x / scaleFactor][y / scaleFactor][z / scaleFactor];
                    }
                }
            }
            Blocks = blocks;

            XSize = newXSize;
            YSize = newYSize;
            ZSize = newZSize;
        }

        /// <summary>
        /// Returns the filled region as a box, offset by Position. The max corner adds 1 because
        /// the cell at index i covers i to i + 1. For filled cells from x 2 to 4, the box spans 2
        /// to 5.
        /// </summary>
        public BoundingBox GetUsedBoundingBox()
        {
            int modelMinX, modelMinY, modelMinZ, modelMaxX, modelMaxY, modelMaxZ;
            GetUsedBounds(out modelMinX, out modelMinY, out modelMinZ, out modelMaxX, out modelMaxY, out modelMaxZ);
            return new BoundingBox(new Vector3(modelMinX, modelMinY, modelMinZ) + Position, new Vector3(modelMaxX + 1, modelMaxY + 1, modelMaxZ + 1) + Position);
        }

        /// <summary>
        /// Finds inclusive min and max indices over all filled cells. With no filled cell, the mins
        /// stay int.MaxValue and the maxes stay int.MinValue.
        /// </summary>
        public void GetUsedBounds(out int modelMinX, out int modelMinY, out int modelMinZ, out int modelMaxX, out int modelMaxY, out int modelMaxZ)
        {
            modelMinX = int.MaxValue;
            modelMinY = int.MaxValue;
            modelMinZ = int.MaxValue;
            modelMaxX = int.MinValue;
            modelMaxY = int.MinValue;
            modelMaxZ = int.MinValue;

            for (int x = 0; x < XSize; x++)
            {
                for (int y = 0; y < YSize; y++)
                {
                    for (int z = 0; z < ZSize; z++)
                    {
                        if (Blocks[x][y][z] > 0)
                        {
                            if (x < modelMinX) modelMinX = x;
                            if (x > modelMaxX) modelMaxX = x;

                            if (y < modelMinY) modelMinY = y;
                            if (y > modelMaxY) modelMaxY = y;

                            if (z < modelMinZ) modelMinZ = z;
                            if (z > modelMaxZ) modelMaxZ = z;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shrink the block array so that all empty blocks are removed.
        /// </summary>
        public void ShrinkToUsedArea()
        {
            // Crops the grid to its filled region and moves that region to the origin. With bounds
            // 2 to 5 on x, the new XSize is 4 and old x = 2 becomes x = 0. Position is not
            // changed.
            int modelMinX, modelMinY, modelMinZ, modelMaxX, modelMaxY, modelMaxZ;
            GetUsedBounds(out modelMinX, out modelMinY, out modelMinZ, out modelMaxX, out modelMaxY, out modelMaxZ);
            int newXSize = modelMaxX - modelMinX + 1;
            int newYSize = modelMaxY - modelMinY + 1;
            int newZSize = modelMaxZ - modelMinZ + 1;
            var blocks = CreateByteArray(newXSize, newYSize, newZSize);
            for (int x = 0; x < newXSize; x++)
            {
                for (int y = 0; y < newYSize; y++)
                {
                    for (int z = 0; z < newZSize; z++)
                    {
                        blocks[x][y][z] = Blocks[x + modelMinX][y + modelMinY][z + modelMinZ];
                    }
                }
            }
            Blocks = blocks;
            XSize = newXSize;
            YSize = newYSize;
            ZSize = newZSize;
        }

        /// <summary>
        /// Rotates 90 degrees about the Y axis by swapping the X and Z extents. With XSize 3 and
        /// ZSize 2, the new sizes are 2 × 3, new (0, y, 0) reads old (2, y, 0), and new (1, y, 2)
        /// reads old (0, y, 1).
        /// </summary>
        public void RotateRight()
        {
            int newXSize = ZSize;
            int newZSize = XSize;
            var blocks = CreateByteArray(newXSize, YSize, newZSize);
            for (int x = 0; x < newXSize; x++)
            {
                for (int y = 0; y < YSize; y++)
                {
                    for (int z = 0; z < newZSize; z++)
                    {
                        // XSize is still the old value here, which is why the size fields are
                        // updated after the loop.
                        blocks[x][y][z] = Blocks[XSize - 1 - z][y][x];
                    }
                }
            }
            Blocks = blocks;
            XSize = newXSize;
            ZSize = newZSize;
        }

        /// <summary>
        /// Rotates the other way about Y. Applying it after RotateRight gives back the original
        /// grid: new[x][y][z] = old[z][y][old ZSize - 1 - x].
        /// </summary>
        public void RotateLeft()
        {
            int newXSize = ZSize;
            int newZSize = XSize;
            byte[][][] blocks = CreateByteArray(newXSize, YSize, newZSize);
            for (int x = 0; x < newXSize; x++)
            {
                for (int y = 0; y < YSize; y++)
                {
                    for (int z = 0; z < newZSize; z++)
                    {
                        blocks[x][y][z] = Blocks[z][y][newXSize - 1 - x];
                    }
                }
            }
            Blocks = blocks;
            XSize = newXSize;
            ZSize = newZSize;
        }

        /// <summary>
        /// Reverses the grid along x in place by swapping mirror pairs. The loop stops at XSize /
        /// 2, so for XSize 5 it swaps 0 with 4 and 1 with 3, and slice 2 stays put. MirrorY and
        /// MirrorZ do the same on their axes.
        /// </summary>
        public void MirrorX()
        {
            for (int x = 0; x < XSize / 2; x++)
                for (int y = 0; y < YSize; y++)
                    for (int z = 0; z < ZSize; z++)
                    {
                        byte tmp = Blocks[x][y][z];
                        Blocks[x][y][z] = Blocks[XSize - 1 - x][y][z];
                        Blocks[XSize - 1 - x][y][z] = tmp;
                    }
        }

        public void MirrorY()
        {
            for (int x = 0; x < XSize; x++)
                for (int y = 0; y < YSize / 2; y++)
                    for (int z = 0; z < ZSize; z++)
                    {
                        byte tmp = Blocks[x][y][z];
                        Blocks[x][y][z] = Blocks[x][YSize - 1 - y][z];
                        Blocks[x][YSize - 1 - y][z] = tmp;
                    }
        }

        public void MirrorZ()
        {
            for (int x = 0; x < XSize; x++)
                for (int y = 0; y < YSize; y++)
                    for (int z = 0; z < ZSize / 2; z++)
                    {
                        byte tmp = Blocks[x][y][z];
                        Blocks[x][y][z] = Blocks[x][y][ZSize - 1 - z];
                        Blocks[x][y][ZSize - 1 - z] = tmp;
                    }
        }

        /// <summary>
        /// Resets the builder and zeroes the degenerate count. RenderMesh clears quadOffsets and
        /// the free-run stacks separately.
        /// </summary>
        public void Reset()
        {
            if (MeshBuilder != null) MeshBuilder.Reset();
            NumDegenerateBlocks = 0;
        }

        /// <summary>
        /// Rebuilds the whole live mesh. Old quad offsets and free runs point into the previous
        /// mesh, so they are cleared before any quad is added. It also creates MeshBuilder on first
        /// use. AddBlock, UpdateDirtyBlocks and Position all use MeshBuilder without a null check.
        /// </summary>
        public void RenderMesh(Pix3DScene scene, Sun sun)
        {
            Reset();

            quadOffsets.Clear();
            foreach (var stack in DegenerateBlocks)
                stack.Clear();

            if (MeshBuilder == null)
            {
                MeshBuilder = new VertexColorQuadMeshBuilder();
            }
            // Quads go to the live builder, and AddAllBlocks records offsets only when these two
            // references are equal.
            vertexColoredMeshBuilder = MeshBuilder;

            countOnly = false;
            MeshBuilder.BeginRenderMesh();

            // Full lighting: the ambient base and strength, plus the direct sun term for faces
            // turned toward the light, for all six faces.
            for (int i = 0; i < 6; i++)
            {
                lightIntensity[i] = sun.AmbientBase + sun.AmbientStrength;
                lightIntensity[i] += Math.Max(Vector3.Dot(-sun.Forward, FaceNormals[i]), 0) * sun.DirectStrength;
                lightIntensity[i] = lightIntensity[i].Saturate();
            }

            AddAllBlocks();

            MeshBuilder.EndRenderMesh();
        }

        /// <summary>
        /// Builds a standalone vertex-colored model in two passes: a counting pass sizes the model,
        /// then a second pass fills it. The live mesh and quadOffsets are not changed.
        /// </summary>
        public VertexColoredQuadModel CreateVertexColoredModel(Pix3DScene scene, Sun sun)
        {
            for (int i = 0; i < 6; i++)
            {
                // Only the ambient terms are used here, with no direct sun term. These values stay
                // in lightIntensity after the call.
                lightIntensity[i] = sun.AmbientBase + sun.AmbientStrength;
                lightIntensity[i] = lightIntensity[i].Saturate();
            }

            // The count is reset before the counting pass, because AddAllBlocks only ever
            // increments it.
            vertexColoredNumQuads = 0;
            countOnly = true;
            DoCreateVertexColoredModel(scene, sun);

            // vertexColoredMeshBuilder points at this model only while it is filled; it is set back
            // afterwards, so later incremental AddBlock calls write into the live mesh again.
            var model = new VertexColoredQuadModel(vertexColoredNumQuads, null, false);
            vertexColoredMeshBuilder = model;
            countOnly = false;
            DoCreateVertexColoredModel(scene, sun);
            vertexColoredMeshBuilder = MeshBuilder;

            return model;
        }

        /// <summary>
        /// Filled-cell count from EncodeDataBak. DecodeDataOld uses it as the number of 4-byte
        /// records to read.
        /// </summary>
        public int NumBlocks { get; set; }

        /// <summary>
        /// Runs one AddAllBlocks pass, in whatever mode countOnly and vertexColoredMeshBuilder are
        /// set to.
        /// </summary>
        void DoCreateVertexColoredModel(Pix3DScene scene, Sun sun)
        {
            AddAllBlocks();
        }

        /// <summary>
        /// Walks every filled cell and emits one quad for each face whose neighbor is empty or
        /// outside the grid. Faces always go front, back, left, right, top, bottom, so a block's
        /// quads form one run starting at its recorded offset. DegenerateBlock walks that run in
        /// the same order.
        /// </summary>
        void AddAllBlocks()
        {
            for (int x = 0; x < XSize; x++)
            {
                for (int y = 0; y < YSize; y++)
                {
                    for (int z = 0; z < ZSize; z++)
                    {
                        byte colIdx = Blocks[x][y][z];
                        if (colIdx > 0)
                        {
                            bool addedQuad = false;
                            // This is read from MeshBuilder, when there is one, even when writing
                            // into a VertexColoredQuadModel. The value is only stored when the two
                            // builders are the same, so in that case it is ignored.
                            int startQuad = MeshBuilder != null ? MeshBuilder.NumQuads : 0;
                            // Cell values start at 1, so value v uses palette entry v - 1.
                            var baseCol = Palette[colIdx - 1];

                            // front (-Z)
                            if (z == 0 || Blocks[x][y][z - 1] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    // Each of the four vertices is darkened by GetAO, from two
                                    // edge neighbors and one diagonal neighbor in the layer in
                                    // front of the face. For corner (x, y, z), these are (x, y-1,
                                    // z-1), (x-1, y, z-1) and (x-1, y-1, z-1).
                                    var col = baseCol * lightIntensity[0].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z),
                                        Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y - 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z),
                                        Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x, y + 1, z - 1), GetBlock(x - 1, y + 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z),
                                        Color = col * GetAO(GetBlock(x + 1, y, z - 1), GetBlock(x, y + 1, z - 1), GetBlock(x + 1, y + 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z),
                                        Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y - 1, z - 1))
                                    });
                                }
                            }
                            // back (+Z)
                            if (z == ZSize - 1 || Blocks[x][y][z + 1] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    var col = baseCol * lightIntensity[1].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z + 1),
                                        Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y - 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x, y + 1, z + 1), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x, y + 1, z + 1), GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z + 1),
                                        Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y - 1, z + 1))
                                    });
                                }
                            }
                            // left (-X)
                            if (x == 0 || Blocks[x - 1][y][z] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    var col = baseCol * lightIntensity[2].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z + 1),
                                        Color = col * GetAO(GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y + 1, z), GetBlock(x - 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z),
                                        Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y + 1, z), GetBlock(x - 1, y + 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z),
                                        Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z - 1))
                                    });
                                }
                            }
                            // right (+X)
                            if (x == XSize - 1 || Blocks[x + 1][y][z] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    var col = baseCol * lightIntensity[3].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z),
                                        Color = col * GetAO(GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y - 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z),
                                        Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y + 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z + 1),
                                        Color = col * GetAO(GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y - 1, z + 1))
                                    });
                                }
                            }
                            // top (+Y)
                            if (y == YSize - 1 || Blocks[x][y + 1][z] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    var col = baseCol * lightIntensity[4].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z),
                                        Color = col * GetAO(GetBlock(x - 1, y + 1, z), GetBlock(x, y + 1, z - 1), GetBlock(x - 1, y + 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x - 1, y + 1, z), GetBlock(x, y + 1, z + 1), GetBlock(x - 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z + 1),
                                        Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x, y + 1, z + 1), GetBlock(x + 1, y + 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y + 1, z),
                                        Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x, y + 1, z - 1), GetBlock(x + 1, y + 1, z - 1))
                                    });
                                }
                            }
                            // bottom (-Y)
                            if (y == 0 || Blocks[x][y - 1][z] == 0)
                            {
                                if (countOnly)
                                {
                                    vertexColoredNumQuads++;
                                }
                                else
                                {
                                    addedQuad = true;
                                    var col = baseCol * lightIntensity[5].Saturate();
                                    vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z + 1),
                                        Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z + 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x, y, z),
                                        Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z),
                                        Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y - 1, z - 1))
                                    },
                                    new VertexPositionColor
                                    {
                                        Position = new Vector3(x + 1, y, z + 1),
                                        Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y - 1, z + 1))
                                    });
                                }
                            }

                            // addedQuad is only set in the filling pass, so counting passes never
                            // write quadOffsets.
                            if (addedQuad)
                            {
                                if (!countOnly && vertexColoredMeshBuilder == MeshBuilder)
                                {
                                    // save position of this quad
                                    quadOffsets[GetHashCode((byte)x, (byte)y, (byte)z)] = startQuad;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the quads of one block to the live mesh. It counts the visible faces first, so it
        /// can reuse a freed run of exactly that many quads instead of appending. A block with no
        /// visible face gets no quads and no quadOffsets entry, so later DegenerateBlock calls on
        /// it do nothing.
        /// </summary>
        void AddBlock(int x, int y, int z, byte colorIndex)
        {
            bool front = false, back = false, left = false, right = false, bottom = false, top = false;
            int numQuads = 0;

            // front (-Z)
            if (z == 0 || Blocks[x][y][z - 1] == 0)
            {
                front = true;
                numQuads++;
            }
            // back (+Z)
            if (z == ZSize - 1 || Blocks[x][y][z + 1] == 0)
            {
                back = true;
                numQuads++;
            }
            // left (-X)
            if (x == 0 || Blocks[x - 1][y][z] == 0)
            {
                left = true;
                numQuads++;
            }
            // right (+X)
            if (x == XSize - 1 || Blocks[x + 1][y][z] == 0)
            {
                right = true;
                numQuads++;
            }

            // top (+Y)
            if (y == YSize - 1 || Blocks[x][y + 1][z] == 0)
            {
                top = true;
                numQuads++;
            }
            // bottom (-Y)
            if (y == 0 || Blocks[x][y - 1][z] == 0)
            {
                bottom = true;
                numQuads++;
            }
            // Fully enclosed blocks stop here.
            if (numQuads == 0) return;

            // By default the quads are appended at the builder's current end. The builder must
            // already exist, as it does after RenderMesh.
            int startQuad = MeshBuilder.NumQuads;
            int oldQuad = -1;
            // For deletion before adding a new one

            if (countOnly)
            {
                vertexColoredNumQuads += numQuads;
            }
            else
            {
                // check for free indices
                if (DegenerateBlocks[numQuads - 1].Count > 0)
                {
                    oldQuad = startQuad;
                    startQuad = DegenerateBlocks[numQuads - 1].Pop();
                    // One fewer freed run is waiting, matching the increment in DegenerateBlock.
                    NumDegenerateBlocks -= 1;
                    MeshBuilder.NumQuads = startQuad;
                }
            }

            var baseCol = Palette[colorIndex - 1];
            PixColor col;

            // Face order and vertex layout match AddAllBlocks, so the run starting at startQuad
            // has the order DegenerateBlock expects.
            if (front)
            {
                col = baseCol * lightIntensity[0].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x, y, z),
                    Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y - 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z),
                    Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x, y + 1, z - 1), GetBlock(x - 1, y + 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z),
                    Color = col * GetAO(GetBlock(x + 1, y, z - 1), GetBlock(x, y + 1, z - 1), GetBlock(x + 1, y + 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z),
                    Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y - 1, z - 1))
                });
            }
            if (back)
            {
                col = baseCol * lightIntensity[1].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z + 1),
                    Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y - 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x, y + 1, z + 1), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x, y + 1, z + 1), GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y, z + 1),
                    Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y - 1, z + 1))
                });
            }
            if (left)
            {
                col = baseCol * lightIntensity[2].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x, y, z + 1),
                    Color = col * GetAO(GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x - 1, y, z + 1), GetBlock(x - 1, y + 1, z), GetBlock(x - 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z),
                    Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y + 1, z), GetBlock(x - 1, y + 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y, z),
                    Color = col * GetAO(GetBlock(x - 1, y, z - 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z - 1))
                });
            }
            if (right)
            {
                col = baseCol * lightIntensity[3].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z),
                    Color = col * GetAO(GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y - 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z),
                    Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x + 1, y, z - 1), GetBlock(x + 1, y + 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z + 1),
                    Color = col * GetAO(GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y, z + 1), GetBlock(x + 1, y - 1, z + 1))
                });
            }
            if (top)
            {
                col = baseCol * lightIntensity[4].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z),
                    Color = col * GetAO(GetBlock(x - 1, y + 1, z), GetBlock(x, y + 1, z - 1), GetBlock(x - 1, y + 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x - 1, y + 1, z), GetBlock(x, y + 1, z + 1), GetBlock(x - 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z + 1),
                    Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x, y + 1, z + 1), GetBlock(x + 1, y + 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y + 1, z),
                    Color = col * GetAO(GetBlock(x + 1, y + 1, z), GetBlock(x, y + 1, z - 1), GetBlock(x + 1, y + 1, z - 1))
                });
            }
            if (bottom)
            {
                col = baseCol * lightIntensity[5].Saturate();
                vertexColoredMeshBuilder.AddQuad(new VertexPositionColor
                {
                    Position = new Vector3(x, y, z + 1),
                    Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z + 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x, y, z),
                    Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x - 1, y - 1, z), GetBlock(x - 1, y - 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z),
                    Color = col * GetAO(GetBlock(x, y - 1, z - 1), GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y - 1, z - 1))
                },
                new VertexPositionColor
                {
                    Position = new Vector3(x + 1, y, z + 1),
                    Color = col * GetAO(GetBlock(x, y - 1, z + 1), GetBlock(x + 1, y - 1, z), GetBlock(x + 1, y - 1, z + 1))
                });
            }

            // Offsets are only tracked for the live mesh.
            if (!countOnly && vertexColoredMeshBuilder == MeshBuilder)
            {
                if (numQuads > 0)
                {
                    quadOffsets[GetHashCode((byte)x, (byte)y, (byte)z)] = startQuad;
                }

                // Restores the real end of the mesh after writing into a reused run. When no run
                // was reused, the builder's count already sits past the new quads.
                if (oldQuad != -1)
                {
                    MeshBuilder.NumQuads = oldQuad;
                }
            }
        }

        /// <summary>
        /// Walks the grid like AddAllBlocks, but emits textured quads with normals and gives each
        /// quad its own atlas tile, chosen by its running number nquad. nquad also advances in the
        /// counting pass, so both passes number the faces the same way. Positions include the model
        /// Position.
        /// </summary>
        int DoCreateTexturedQuadModel(bool countOnly)
        {
            int nquad = 0;
            Vector2[] uvs = new Vector2[4];
            for (int x = 0; x < XSize; x++)
            {
                for (int y = 0; y < YSize; y++)
                {
                    for (int z = 0; z < ZSize; z++)
                    {
                        byte blk = Blocks[x][y][z];

                        if (blk > 0)
                        {
                            // Position comes from MeshBuilder, so a builder has to exist before
                            // this runs.
                            var offset = Position + new Vector3(x, y, z);

                            // front (-Z)
                            if (GetBlock(x, y, z - 1) == 0) // => n == (0,0,-1)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(0, 0, -1);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                            // back (+Z)
                            if (GetBlock(x, y, z + 1) == 0)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(0, 0, 1);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                            // left (-X)
                            if (GetBlock(x - 1, y, z) == 0)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(-1, 0, 0);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                            // right (+X)
                            if (GetBlock(x + 1, y, z) == 0)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(1, 0, 0);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                            // top (+Y)
                            if (GetBlock(x, y + 1, z) == 0)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(0, 1, 0);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 1, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                            // bottom (-Y)
                            if (GetBlock(x, y - 1, z) == 0)
                            {
                                if (!countOnly)
                                {
                                    var normal = new Vector3(0, -1, 0);
                                    GetUVs(nquad, uvs);
                                    texturedQuadModel.AddQuad(new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[0]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(0, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[1]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 0) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[2]
                                    },
                                    new VertexPositionNormalTexture
                                    {
                                        Position = new Vector3(1, 0, 1) + offset,
                                        Normal = normal,
                                        TextureCoordinate = uvs[3]
                                    });
                                }
                                nquad++;
                            }
                        }
                    }
                }
            }
            return nquad;
        }

        /// <summary>
        /// Maps quad number `quad` to the inner area of its atlas tile. Tiles are tileSize pixels
        /// with a 1-pixel border, and V is flipped so that pixel row 0 maps to the top. With
        /// textureSize 64 and sampleSize 6, tileSize is 8 and there are 8 tiles per row. Quad 10 is
        /// column 2, row 1, so left is 17, top is 9, uvs[0] is (17/64, 49/64) and uvs[2] is (23/64,
        /// 55/64).
        /// </summary>
        void GetUVs(int quad, Vector2[] uvs)
        {
            float left = 1 + (quad % numPerRow) * tileSize;
            float top = 1 + (quad / numPerRow) * tileSize;
            uvs[0] = new Vector2(left / textureSize, (textureSize - (top + uvSize)) / textureSize);
            uvs[1] = new Vector2(left / textureSize, (textureSize - (top)) / textureSize);
            uvs[2] = new Vector2((left + uvSize) / textureSize, (textureSize - (top)) / textureSize);
            uvs[3] = new Vector2((left + uvSize) / textureSize, (textureSize - (top + uvSize)) / textureSize);
        }

        /// <summary>
        /// Returns a vertex brightness factor. When both edge neighbors are filled it returns
        /// ambientOcclusion3 and ignores the corner. Otherwise it subtracts ambientOcclusion1 for
        /// each filled neighbor. At strength 0.5: both sides filled gives 0.5, one side plus the
        /// corner gives about 0.667, and nothing filled gives 1.
        /// </summary>
        protected float GetAO(byte side1, byte side2, byte corner)
        {
            if (side1 > 0 && side2 > 0)
                return ambientOcclusion3;
            return 1 - ((side1 == 0 ? 0 : ambientOcclusion1) + (side2 == 0 ? 0 : ambientOcclusion1) + (corner == 0 ? 0 : ambientOcclusion1));
        }

        public void UpdateDirtyBlocks()
        {
            // Nothing to apply: the mesh is left as it is, also before RenderMesh has made it.
            if (dirtyBlocks.Count == 0) return;

            // assign first
            foreach (int hash in dirtyBlocks.Keys)
            {
                // The first pass only writes the grid, so every queued cell holds its final value
                // before any quads are built.
                int x, y, z;
                GetIndicesFromHashCode(hash, out x, out y, out z);
                var blk = dirtyBlocks[hash];
                Blocks[x][y][z] = blk;
            }

            // Quads are built in a second pass, so face visibility and occlusion see the final
            // state of all changed neighbors. Cells set to 0 get no new quads, because their old
            // ones were already degenerated in UpdateBlock.
            foreach (int hash in dirtyBlocks.Keys)
            {
                int x, y, z;
                GetIndicesFromHashCode(hash, out x, out y, out z);
                var blk = dirtyBlocks[hash];
                if (blk > 0)
                {
                    AddBlock(x, y, z, blk);
                }
            }

            // The queue is emptied before the mesh is finalized, so the next frame returns early
            // at the count check.
            dirtyBlocks.Clear();

            // DrawMesh calls this every frame, but End runs only after blocks changed. The builder
            // must still tolerate an End without a Begin.
            MeshBuilder.EndRenderMesh();
        }

        /// <summary>
        /// Writes the new value straight into the grid, then rebuilds only this cell's quads, and
        /// only if it currently has quads recorded. Neighbors keep their existing quads and
        /// occlusion colors. The face tests in DegenerateBlock read only neighboring cells, so they
        /// still match the quads being removed.
        /// </summary>
        public void ReAddBlock(int x, int y, int z, byte colorIndex)
        {
            Blocks[x][y][z] = colorIndex;
            if (quadOffsets.ContainsKey(GetHashCode((byte)x, (byte)y, (byte)z)))
            {
                DegenerateBlock(x, y, z);
                AddBlock(x, y, z, colorIndex);
            }
        }

        /// <summary>
        /// Queues a change to one cell. Faces and occlusion of every cell in the 3×3×3 neighborhood
        /// depend on it, so each filled neighbor that is not already queued has its quads
        /// degenerated now and is queued with its own value, to be re-added by UpdateDirtyBlocks.
        /// For example, filling an empty cell with two filled face neighbors queues three cells.
        /// </summary>
        public void UpdateBlock(int x, int y, int z, byte colorIndex)
        {
            // This compares against a pending value in dirtyBlocks when there is one, else against
            // the committed grid. So changing a block back before the next update queues that value.
            byte pending;
            byte current = dirtyBlocks.TryGetValue(GetHashCode((byte)x, (byte)y, (byte)z), out pending) ? pending : Blocks[x][y][z];
            if (current == colorIndex) return;
            // Neighbor coordinates outside the grid read as 0 through GetBlock and are skipped.
            for (int i = x - 1; i <= x + 1; i++)
            {
                for (int j = y - 1; j <= y + 1; j++)
                {
                    for (int k = z - 1; k <= z + 1; k++)
                    {
                        // This reads the committed grid, which still matches the existing quads
                        // because queued values are only written in UpdateDirtyBlocks.
                        byte colIdx = GetBlock(i, j, k);

                        if (i == x && j == y && k == z)
                        {
                            int hash = GetHashCode((byte)i, (byte)j, (byte)k);
                            if (colIdx > 0)
                            {
                                // A cell that is already queued had its quads degenerated when it
                                // was first queued, and DegenerateBlock has removed its offset.
                                if (!dirtyBlocks.ContainsKey(hash))
                                {
                                    DegenerateBlock(x, y, z);
                                }
                            }
                            // The center is queued even when its new value is 0, so
                            // UpdateDirtyBlocks writes the empty value and adds no quads for it.
                            dirtyBlocks[hash] = colorIndex;
                        }
                        else
                        {
                            if (colIdx > 0)
                            {
                                int hash = GetHashCode((byte)i, (byte)j, (byte)k);
                                if (!dirtyBlocks.ContainsKey(hash))
                                {
                                    DegenerateBlock(i, j, k);
                                    dirtyBlocks[hash] = colIdx;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a block's quads from the live mesh. It finds the block's recorded run start,
        /// recounts its visible faces from the current grid to know how many consecutive quads to
        /// degenerate, and offers the run for reuse. The grid around the block must be unchanged
        /// since its quads were written, or the count will not match the run.
        /// </summary>
        void DegenerateBlock(int x, int y, int z)
        {
            int hashCode = GetHashCode((byte)x, (byte)y, (byte)z);
            // Blocks without quads, or already degenerated ones, are ignored. Removing the entry
            // makes a second call a no-op.
            if (!quadOffsets.ContainsKey(hashCode)) return;
            NumDegenerateBlocks += 1;
            int offset = quadOffsets[hashCode];
            int oldOffset = offset;
            quadOffsets.Remove(hashCode);
            int numDegenerates = 0;
            // front (-Z)
            if (GetBlock(x, y, z - 1) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }
            // back (+Z)
            if (GetBlock(x, y, z + 1) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }
            // left (-X)
            if (GetBlock(x - 1, y, z) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }
            // right (+X)
            if (GetBlock(x + 1, y, z) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }
            // top (+Y)
            if (GetBlock(x, y + 1, z) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }
            // bottom (-Y)
            if (GetBlock(x, y - 1, z) == 0)
            {
                numDegenerates++;
                MeshBuilder.DegenerateQuad(offset++);
            }

            // The run start goes on the stack for its length, so AddBlock only reuses it for a
            // block with the same face count.
            DegenerateBlocks[numDegenerates - 1].Push(oldOffset);
        }

        /// <summary>
        /// Counts quads first, which does not touch the atlas fields. It then sets the atlas layout
        /// from the image width and sampleSize, creates the model with room for that many quads,
        /// and fills it. For a 64-pixel image and sampleSize 6, tiles are 8 pixels and 8 fit in a
        /// row.
        /// </summary>
        public TexturedQuadModel CreateTexturedQuadModel(PixImage image, int sampleSize, bool hasTransparency)
        {
            int nquad = DoCreateTexturedQuadModel(true);
            textureSize = image.Width;
            uvSize = sampleSize;
            tileSize = sampleSize + 2;
            numPerRow = textureSize / tileSize;
            texturedQuadModel = new TexturedQuadModel(nquad, image, hasTransparency);
            DoCreateTexturedQuadModel(false);
            return texturedQuadModel;
        }

        public bool IsInBounds(int x, int y, int z)
        {
            return x >= 0 && x < XSize && y >= 0 && y < YSize && z >= 0 && z < ZSize;
        }

        /// <summary>
        /// Out-of-range coordinates return 0, so the face and occlusion tests treat everything
        /// outside the grid as empty.
        /// </summary>
        public byte GetBlock(int x, int y, int z)
        {
            if (x >= 0 && x <= XSize - 1 && y >= 0 && y <= YSize - 1 && z >= 0 && z <= ZSize - 1)
                return Blocks[x][y][z];
            else
                return 0;
        }

        /// <summary>
        /// Indexes the grid and palette directly, so the cell must be in range and filled with a
        /// value from 1 to the palette length.
        /// </summary>
        public PixColor GetBlockColor(int x, int y, int z)
        {
            return Palette[Blocks[x][y][z] - 1];
        }

        /// <summary>
        /// Floors each coordinate to find the containing cell, and returns false with (0, 0, 0)
        /// when that cell is outside the grid. Negative fractions floor down, so Y = -0.2 gives -1
        /// and is rejected. The position is compared with grid indices as is, with Position not
        /// subtracted.
        /// </summary>
        public bool GetBlockPosition(Vector3 worldPosition, out int x, out int y, out int z)
        {
            x = y = z = 0;
            var xx = (int)Math.Floor(worldPosition.X);
            var yy = (int)Math.Floor(worldPosition.Y);
            var zz = (int)Math.Floor(worldPosition.Z);
            if (xx >= 0 && xx <= XSize - 1 && yy >= 0 && yy <= YSize - 1 && zz >= 0 && zz <= ZSize - 1)
            {
                x = xx;
                y = yy;
                z = zz;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Applies queued edits before drawing, so every UpdateBlock change is visible in the same
        /// frame's draw.
        /// </summary>
        public void DrawMesh()
        {
            UpdateDirtyBlocks();
            if(MeshBuilder!=null) MeshBuilder.DrawMesh();
        }

        /// <summary>
        /// Stored on MeshBuilder rather than here. Both get and set need a builder, which
        /// RenderMesh creates.
        /// </summary>
        [XmlIgnore]
        public Vector3 Position
        {
            get { return MeshBuilder.Position; }
            set { MeshBuilder.Position = value; }
        }

        /// <summary>
        /// Created by RenderMesh on first use and kept afterwards. FreeMesh, Reset and DrawMesh
        /// skip it when it is null.
        /// </summary>
        [XmlIgnore]
        public VertexColorQuadMeshBuilder MeshBuilder { get; private set; }

        /// <summary>
        /// Sixteen colors by default. Cell value v reads entry v - 1.
        /// </summary>
        public PixColor[] Palette { get; set; }

        /// <summary>
        /// Number of freed quad runs waiting in the stacks. DegenerateBlock adds one, AddBlock
        /// subtracts one when it reuses a run, and Reset sets it to 0.
        /// </summary>
        [XmlIgnore]
        public int NumDegenerateBlocks { get; private set; }

        /// <summary>
        /// Midpoint of the grid in grid units, without Position. A 5 × 4 × 3 model gives (2.5, 2,
        /// 1.5).
        /// </summary>
        [XmlIgnore]
        public Vector3 Center { get { return new Vector3(XSize / 2f, YSize / 2f, ZSize / 2f); } }

        /// <summary>
        /// Stored as the two factors GetAO uses. A value of 0.6 sets ambientOcclusion3 to 0.4 and
        /// ambientOcclusion1 to 0.2, so a corner with one filled side reads 0.8 and one with both
        /// sides filled reads 0.4. Meshes built before a change keep their old colors.
        /// </summary>
        [XmlIgnore]
        public float AmbientOcclusionStrength
        {
            get { return 1 - ambientOcclusion3; }
            set
            {
                ambientOcclusion3 = 1 - value;
                ambientOcclusion1 = value / 3;
            }
        }

        /// <summary>
        /// Sparse Base64 data from EncodeDataBak. DecodeData reads it only when BlockDataRLE is
        /// empty, and DecodeDataOld clears it after reading.
        /// </summary>
        public string BlockData { get; set; }

        /// <summary>
        /// Run-length Base64 data from EncodeData. DecodeData prefers it and clears it after
        /// reading.
        /// </summary>
        public string BlockDataRLE { get; set; }
    }
}
