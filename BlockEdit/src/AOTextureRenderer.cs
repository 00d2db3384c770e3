/*
 * Bakes ambient-occlusion shading for a block model into one square texture, with one tile per
 * exposed block face. Render walks the model twice through RenderTexture, AddBlock and AddQuad.
 * The first pass only counts faces, so the texture can be sized. The second pass paints each
 * face's samples into its tile, shading them with GetAO's ray casts. Both passes must meet the
 * faces in the same order, because a face's tile comes from the running numQuads counter.
 */
using System;
using BlockLib;
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit {
    public class AOTextureRenderer {
        private BlockScene scene;
        private BlockModel model;
        /// <summary>
        /// Number of shading samples along each edge of a face; each tile adds a one-pixel border
        /// around them.
        /// </summary>
        private int sampleSize;
        private int tileSize;
        private int numQuads;
        /// <summary>
        /// When true, AddQuad only increments numQuads and writes nothing, so imageData need not
        /// exist yet.
        /// </summary>
        private bool countOnly;
        private int numPerRow;
        /// <summary>
        /// Row-major pixel buffer, TextureSize pixels wide, indexed as x + y * TextureSize.
        /// </summary>
        private PixColor[] imageData;

        // AO rendering
        private int maxAODist = 20;
        private SampleData[] sampleData;
        private float directAmount;
        private float ambientBase;
        private float aoAmount;
        private BlockModelRayCaster rayCaster;

        public int TextureSize { get; private set; }
        public PixImage Image { get; private set; }

        public AOTextureRenderer(BlockScene scene, int sampleSize) {
            this.scene = scene;
            this.model = scene.Model;
            this.sampleSize = sampleSize;
        }

        /// <summary>
        /// Call this before reading Image or TextureSize, since both are set only here.
        /// </summary>
        public void Render() {
            // Determine size
            countOnly = true;
            numQuads = 0;
            RenderTexture();

            tileSize = sampleSize + 2;
            int totalPixels = numQuads * tileSize * tileSize;
            // Picks the smallest power of two from 2 up that holds every pixel and also fits
            // numQuads whole tiles in its grid. Example: sampleSize 4 gives tileSize 6, and 10
            // quads need 360 pixels. 16 is too small (256), while 32 gives 1024 pixels and 5 by 5
            // tiles.
            TextureSize = 2;
            while (TextureSize * TextureSize < totalPixels
                || (TextureSize / tileSize) * (TextureSize / tileSize) < numQuads) {
                TextureSize *= 2;
            }
            numPerRow = TextureSize / tileSize;
            imageData = new PixColor[TextureSize * TextureSize];

            // Render texture
            countOnly = false;
            numQuads = 0;

            // Calculate AO factors
            directAmount = 0;
            ambientBase = 0.2f;
            aoAmount = 1 - ambientBase;
            // The sample set must be ready before the painting pass, since GetAO loops over all of
            // its entries.
            sampleData = SampleData.Create(12, BlockEditor.Instance.Sun);
            rayCaster = new BlockModelRayCaster(model);

            RenderTexture();

            // Create image with correct size
            Image = PixImage.FromColorData(imageData, TextureSize, TextureSize);
        }

        private void RenderTexture() {
            for (int x = 0; x < model.XSize; x++) {
                for (int y = 0; y < model.YSize; y++) {
                    for (int z = 0; z < model.ZSize; z++) {
                        byte colorIndex = model.Blocks[x][y][z];
                        // Index 0 marks an empty cell, so Palette is read at colorIndex - 1.
                        if (colorIndex > 0) {
                            AddBlock(x, y, z, colorIndex);
                        }
                    }
                }
            }
        }

        private void AddBlock(int x, int y, int z, byte colorIndex) {
            var pos = new Vector3(x, y, z);
            var color = model.Palette[colorIndex - 1];

            // A face is emitted only where the neighbouring cell is empty. The six checks run in a
            // fixed order, which keeps the counting and painting passes in step.
            if (model.GetBlock(x, y, z - 1) == 0) {
                AddQuad(color, new Vector3(0, 0, -1),
                    new Vector3(0, 0, 0) + pos,
                    new Vector3(0, 1, 0) + pos,
                    new Vector3(1, 1, 0) + pos,
                    new Vector3(1, 0, 0) + pos);
            }
            if (model.GetBlock(x, y, z + 1) == 0) {
                AddQuad(color, new Vector3(0, 0, 1),
                    new Vector3(1, 0, 1) + pos,
                    new Vector3(1, 1, 1) + pos,
                    new Vector3(0, 1, 1) + pos,
                    new Vector3(0, 0, 1) + pos);
            }
            if (model.GetBlock(x - 1, y, z) == 0) {
                AddQuad(color, new Vector3(-1, 0, 0),
                    new Vector3(0, 0, 1) + pos,
                    new Vector3(0, 1, 1) + pos,
                    new Vector3(0, 1, 0) + pos,
                    new Vector3(0, 0, 0) + pos);
            }
            if (model.GetBlock(x + 1, y, z) == 0) {
                AddQuad(color, new Vector3(1, 0, 0),
                    new Vector3(1, 0, 0) + pos,
                    new Vector3(1, 1, 0) + pos,
                    new Vector3(1, 1, 1) + pos,
                    new Vector3(1, 0, 1) + pos);
            }
            if (model.GetBlock(x, y + 1, z) == 0) {
                AddQuad(color, new Vector3(0, 1, 0),
                    new Vector3(0, 1, 0) + pos,
                    new Vector3(0, 1, 1) + pos,
                    new Vector3(1, 1, 1) + pos,
                    new Vector3(1, 1, 0) + pos);
            }
            if (model.GetBlock(x, y - 1, z) == 0) {
                AddQuad(color, new Vector3(0, -1, 0),
                    new Vector3(0, 0, 1) + pos,
                    new Vector3(0, 0, 0) + pos,
                    new Vector3(1, 0, 0) + pos,
                    new Vector3(1, 0, 1) + pos);
            }
        }

        private void AddQuad(
            PixColor baseColor, Vector3 normal,
            Vector3 bottomLeft, Vector3 topLeft,
            Vector3 topRight, Vector3 bottomRight) {

            if (!countOnly) {
                // Tiles fill rows left to right, and the 1 + offset leaves room for the border.
                // Example: numPerRow 5, tileSize 6 and quad 7 give column 2, row 1, tileX 13 and
                // tileY 7.
                int tileX = 1 + (numQuads % numPerRow) * tileSize;
                int tileY = 1 + (numQuads / numPerRow) * tileSize;

                for (int sampleY = -1; sampleY < sampleSize + 1; sampleY++) {
                    for (int sampleX = -1; sampleX < sampleSize + 1; sampleX++) {
                        // Bilinear interpolation across the face at sample centres. Indices -1 and
                        // sampleSize land half a sample beyond the face edge, in the neighbouring
                        // cell.
                        var position = Vector3.Lerp(
                           Vector3.Lerp(
                              topLeft,
                              topRight,
                              (sampleX + 0.5f) / sampleSize),
                           Vector3.Lerp(
                              bottomLeft,
                              bottomRight,
                              (sampleX + 0.5f) / sampleSize),
                           (sampleY + 0.5f) / sampleSize);

                        // Moves the point just off the face into the cell in front of it, so Floor
                        // picks that cell and not the block the face belongs to.
                        position += normal * 0.0001f;

                        int posX = (int)Math.Floor(position.X);
                        int posY = (int)Math.Floor(position.Y);
                        int posZ = (int)Math.Floor(position.Z);

                        float AO = 0f;

                        // A sample landing inside a solid block becomes transparent, so the border
                        // pass below can replace it.
                        if (model.GetBlock(posX, posY, posZ) != 0) {
                            imageData[sampleX + tileX + (sampleY + tileY) * TextureSize] = PixColor.Transparent;
                        } else {
                            // Points outside the model get full light with no ray cast.
                            if (!model.IsInBounds(posX, posY, posZ)) {
                                AO = aoAmount;
                            } else {
                                AO = GetAO(position, normal);
                            }
                            AO += ambientBase;
                            imageData[sampleX + tileX + (sampleY + tileY) * TextureSize] = baseColor * AO;
                        }
                    }
                }

                // Each transparent border pixel copies the pixel one step inward. A corner steps
                // diagonally, so every copy reads an interior sample of the same tile, which helps
                // when texture filtering reads past the tile edge.
                for (int sampleX = -1; sampleX < sampleSize + 1; sampleX++) {
                    for (int sampleY = -1; sampleY < sampleSize + 1; sampleY++) {
                        if (sampleX == -1 || sampleY == -1 || sampleX == sampleSize || sampleY == sampleSize) {
                            if (imageData[sampleX + tileX + (sampleY + tileY) * TextureSize].A == 0) {
                                var x = tileX + sampleX;
                                var y = tileY + sampleY;

                                if (x >= 0 && y >= 0) {
                                    var xx = x;
                                    var yy = y;

                                    if (sampleX == -1) xx = x + 1;
                                    else if (sampleX == sampleSize) xx = x - 1;

                                    if (sampleY == -1) yy = y + 1;
                                    else if (sampleY == sampleSize) yy = y - 1;

                                    imageData[x + y * TextureSize] = imageData[xx + yy * TextureSize];
                                }
                            }
                        }
                    }
                }
            }
            numQuads++;
        }

        /// <summary>
        /// Returns the average over sampleData of each sample's light. With directAmount at zero,
        /// that is at most aoAmount.
        /// </summary>
        private float GetAO(Vector3 position, Vector3 normal) {
            float value = 0;

            for (int i = 0; i < sampleData.Length; i++) {
                // Optional direct sunlight: it counts only when the face points toward the
                // sample's sun location and the ray toward it hits nothing.
                if (directAmount > 0) {
                    var dir = Vector3.Normalize(sampleData[i].SunLocation - position);
                    float dot = Math.Max(Vector3.Dot(dir, normal), 0);
                    if (dot > 0) {
                        var r = rayCaster.CastRay(new Ray(position, dir), float.MaxValue);
                        if (r) {
                            // Occluded
                        } else {
                            value += dot * directAmount;
                        }
                    }
                }

                Vector3 rayDirection;
                // Orients the sample direction to the face: P3 goes on the normal's axis with the
                // normal's sign, and P1 and P2 fill the other two axes in order.
                if (normal.X != 0) {
                    rayDirection = new Vector3(sampleData[i].P3 * Math.Sign(normal.X), sampleData[i].P1, sampleData[i].P2);
                } else if (normal.Y != 0) {
                    rayDirection = new Vector3(sampleData[i].P1, sampleData[i].P3 * Math.Sign(normal.Y), sampleData[i].P2);
                } else {
                    rayDirection = new Vector3(sampleData[i].P1, sampleData[i].P2, sampleData[i].P3 * Math.Sign(normal.Z));
                }

                // An open ray adds the full aoAmount, while a hit adds a share that grows with
                // distance.
                bool castResult = rayCaster.CastRay(new Ray(position, rayDirection), maxAODist);
                if (!castResult) {
                    value += aoAmount;
                } else {
                    var block = rayCaster.GetExactPosition();
                    var distance = Vector3.Distance(block, position);
                    if (distance > 0) {
                        // Maps hit distance d to 1 - 1/(1 + d/maxAODist)². Example: d = 20 gives
                        // 0.75, worth 0.6 of light, while a hit very close gives almost none. A
                        // hit at distance 0 adds nothing.
                        distance = 1 + distance / maxAODist;
                        var currAo = PixUtil.Clamp(1 - 1 / (distance * distance), 0, 1);
                        value += currAo * aoAmount;
                    }
                }
            }

            value /= sampleData.Length;

            return value;
        }
    }
}
