/*
 * Converts block models to and from a chunked binary voxel format, and exports their built meshes
 * as ASCII PLY, OBJ and FBX text. ReadVoxFile walks a stream's chunks into a new BlockScene,
 * filling the model's size, blocks and palette and, optionally, camera, light and render settings.
 * SaveFile and ExportMagicaFile write that chunk layout back, computing every chunk size up front
 * because each header states a length before its content. The binary file stores model axes in x,
 * z, y order, so reading and writing both swap the second and third coordinates. The mesh
 * exporters never read blocks: they walk the quads in model.MeshBuilder, so the output is whatever
 * mesh is built at call time. Every public method wraps the caller's stream in a reader or writer
 * and closes it on return.
 */
using System;
using System.Globalization;
using System.IO;

using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockLib
{
    /// <summary>
    /// Reads and writes voxel model files and exports block models as meshes.
    /// </summary>
    public static class VoxFileFormat
    {
        /// <summary>
        /// Default 256-entry palette that ReadVoxFile copies into the model when a file has no RGBA
        /// chunk; ExportMagicaFile does not use it and pads short palettes with opaque black
        /// instead.
        /// </summary>
        private static PixColor[] MagicaPalette = new PixColor[256] {
            new PixColor(0xFC, 0xFC, 0xFC, 0xFF), new PixColor(0xFC, 0xFC, 0xCC, 0xFF), new PixColor(0xFC, 0xFC, 0x98, 0xFF), new PixColor(0xFC, 0xFC, 0x64, 0xFF), new PixColor(0xFC, 0xFC, 0x30, 0xFF), new PixColor(0xFC, 0xFC, 0x00, 0xFF), new PixColor(0xFC, 0xCC, 0xFC, 0xFF), new PixColor(0xFC, 0xCC, 0xCC, 0xFF), new PixColor(0xFC, 0xCC, 0x98, 0xFF),
            new PixColor(0xFC, 0xCC, 0x64, 0xFF), new PixColor(0xFC, 0xCC, 0x30, 0xFF), new PixColor(0xFC, 0xCC, 0x00, 0xFF), new PixColor(0xFC, 0x98, 0xFC, 0xFF), new PixColor(0xFC, 0x98, 0xCC, 0xFF), new PixColor(0xFC, 0x98, 0x98, 0xFF), new PixColor(0xFC, 0x98, 0x64, 0xFF), new PixColor(0xFC, 0x98, 0x30, 0xFF), new PixColor(0xFC, 0x98, 0x00, 0xFF),
            new PixColor(0xFC, 0x64, 0xFC, 0xFF), new PixColor(0xFC, 0x64, 0xCC, 0xFF), new PixColor(0xFC, 0x64, 0x98, 0xFF), new PixColor(0xFC, 0x64, 0x64, 0xFF), new PixColor(0xFC, 0x64, 0x30, 0xFF), new PixColor(0xFC, 0x64, 0x00, 0xFF), new PixColor(0xFC, 0x30, 0xFC, 0xFF), new PixColor(0xFC, 0x30, 0xCC, 0xFF), new PixColor(0xFC, 0x30, 0x98, 0xFF),
            new PixColor(0xFC, 0x30, 0x64, 0xFF), new PixColor(0xFC, 0x30, 0x30, 0xFF), new PixColor(0xFC, 0x30, 0x00, 0xFF), new PixColor(0xFC, 0x00, 0xFC, 0xFF), new PixColor(0xFC, 0x00, 0xCC, 0xFF), new PixColor(0xFC, 0x00, 0x98, 0xFF), new PixColor(0xFC, 0x00, 0x64, 0xFF), new PixColor(0xFC, 0x00, 0x30, 0xFF), new PixColor(0xFC, 0x00, 0x00, 0xFF),
            new PixColor(0xCC, 0xFC, 0xFC, 0xFF), new PixColor(0xCC, 0xFC, 0xCC, 0xFF), new PixColor(0xCC, 0xFC, 0x98, 0xFF), new PixColor(0xCC, 0xFC, 0x64, 0xFF), new PixColor(0xCC, 0xFC, 0x30, 0xFF), new PixColor(0xCC, 0xFC, 0x00, 0xFF), new PixColor(0xCC, 0xCC, 0xFC, 0xFF), new PixColor(0xCC, 0xCC, 0xCC, 0xFF), new PixColor(0xCC, 0xCC, 0x98, 0xFF),
            new PixColor(0xCC, 0xCC, 0x64, 0xFF), new PixColor(0xCC, 0xCC, 0x30, 0xFF), new PixColor(0xCC, 0xCC, 0x00, 0xFF), new PixColor(0xCC, 0x98, 0xFC, 0xFF), new PixColor(0xCC, 0x98, 0xCC, 0xFF), new PixColor(0xCC, 0x98, 0x98, 0xFF), new PixColor(0xCC, 0x98, 0x64, 0xFF), new PixColor(0xCC, 0x98, 0x30, 0xFF), new PixColor(0xCC, 0x98, 0x00, 0xFF),
            new PixColor(0xCC, 0x64, 0xFC, 0xFF), new PixColor(0xCC, 0x64, 0xCC, 0xFF), new PixColor(0xCC, 0x64, 0x98, 0xFF), new PixColor(0xCC, 0x64, 0x64, 0xFF), new PixColor(0xCC, 0x64, 0x30, 0xFF), new PixColor(0xCC, 0x64, 0x00, 0xFF), new PixColor(0xCC, 0x30, 0xFC, 0xFF), new PixColor(0xCC, 0x30, 0xCC, 0xFF), new PixColor(0xCC, 0x30, 0x98, 0xFF),
            new PixColor(0xCC, 0x30, 0x64, 0xFF), new PixColor(0xCC, 0x30, 0x30, 0xFF), new PixColor(0xCC, 0x30, 0x00, 0xFF), new PixColor(0xCC, 0x00, 0xFC, 0xFF), new PixColor(0xCC, 0x00, 0xCC, 0xFF), new PixColor(0xCC, 0x00, 0x98, 0xFF), new PixColor(0xCC, 0x00, 0x64, 0xFF), new PixColor(0xCC, 0x00, 0x30, 0xFF), new PixColor(0xCC, 0x00, 0x00, 0xFF),
            new PixColor(0x98, 0xFC, 0xFC, 0xFF), new PixColor(0x98, 0xFC, 0xCC, 0xFF), new PixColor(0x98, 0xFC, 0x98, 0xFF), new PixColor(0x98, 0xFC, 0x64, 0xFF), new PixColor(0x98, 0xFC, 0x30, 0xFF), new PixColor(0x98, 0xFC, 0x00, 0xFF), new PixColor(0x98, 0xCC, 0xFC, 0xFF), new PixColor(0x98, 0xCC, 0xCC, 0xFF), new PixColor(0x98, 0xCC, 0x98, 0xFF),
            new PixColor(0x98, 0xCC, 0x64, 0xFF), new PixColor(0x98, 0xCC, 0x30, 0xFF), new PixColor(0x98, 0xCC, 0x00, 0xFF), new PixColor(0x98, 0x98, 0xFC, 0xFF), new PixColor(0x98, 0x98, 0xCC, 0xFF), new PixColor(0x98, 0x98, 0x98, 0xFF), new PixColor(0x98, 0x98, 0x64, 0xFF), new PixColor(0x98, 0x98, 0x30, 0xFF), new PixColor(0x98, 0x98, 0x00, 0xFF),
            new PixColor(0x98, 0x64, 0xFC, 0xFF), new PixColor(0x98, 0x64, 0xCC, 0xFF), new PixColor(0x98, 0x64, 0x98, 0xFF), new PixColor(0x98, 0x64, 0x64, 0xFF), new PixColor(0x98, 0x64, 0x30, 0xFF), new PixColor(0x98, 0x64, 0x00, 0xFF), new PixColor(0x98, 0x30, 0xFC, 0xFF), new PixColor(0x98, 0x30, 0xCC, 0xFF), new PixColor(0x98, 0x30, 0x98, 0xFF),
            new PixColor(0x98, 0x30, 0x64, 0xFF), new PixColor(0x98, 0x30, 0x30, 0xFF), new PixColor(0x98, 0x30, 0x00, 0xFF), new PixColor(0x98, 0x00, 0xFC, 0xFF), new PixColor(0x98, 0x00, 0xCC, 0xFF), new PixColor(0x98, 0x00, 0x98, 0xFF), new PixColor(0x98, 0x00, 0x64, 0xFF), new PixColor(0x98, 0x00, 0x30, 0xFF), new PixColor(0x98, 0x00, 0x00, 0xFF),
            new PixColor(0x64, 0xFC, 0xFC, 0xFF), new PixColor(0x64, 0xFC, 0xCC, 0xFF), new PixColor(0x64, 0xFC, 0x98, 0xFF), new PixColor(0x64, 0xFC, 0x64, 0xFF), new PixColor(0x64, 0xFC, 0x30, 0xFF), new PixColor(0x64, 0xFC, 0x00, 0xFF), new PixColor(0x64, 0xCC, 0xFC, 0xFF), new PixColor(0x64, 0xCC, 0xCC, 0xFF), new PixColor(0x64, 0xCC, 0x98, 0xFF),
            new PixColor(0x64, 0xCC, 0x64, 0xFF), new PixColor(0x64, 0xCC, 0x30, 0xFF), new PixColor(0x64, 0xCC, 0x00, 0xFF), new PixColor(0x64, 0x98, 0xFC, 0xFF), new PixColor(0x64, 0x98, 0xCC, 0xFF), new PixColor(0x64, 0x98, 0x98, 0xFF), new PixColor(0x64, 0x98, 0x64, 0xFF), new PixColor(0x64, 0x98, 0x30, 0xFF), new PixColor(0x64, 0x98, 0x00, 0xFF),
            new PixColor(0x64, 0x64, 0xFC, 0xFF), new PixColor(0x64, 0x64, 0xCC, 0xFF), new PixColor(0x64, 0x64, 0x98, 0xFF), new PixColor(0x64, 0x64, 0x64, 0xFF), new PixColor(0x64, 0x64, 0x30, 0xFF), new PixColor(0x64, 0x64, 0x00, 0xFF), new PixColor(0x64, 0x30, 0xFC, 0xFF), new PixColor(0x64, 0x30, 0xCC, 0xFF), new PixColor(0x64, 0x30, 0x98, 0xFF),
            new PixColor(0x64, 0x30, 0x64, 0xFF), new PixColor(0x64, 0x30, 0x30, 0xFF), new PixColor(0x64, 0x30, 0x00, 0xFF), new PixColor(0x64, 0x00, 0xFC, 0xFF), new PixColor(0x64, 0x00, 0xCC, 0xFF), new PixColor(0x64, 0x00, 0x98, 0xFF), new PixColor(0x64, 0x00, 0x64, 0xFF), new PixColor(0x64, 0x00, 0x30, 0xFF), new PixColor(0x64, 0x00, 0x00, 0xFF),
            new PixColor(0x30, 0xFC, 0xFC, 0xFF), new PixColor(0x30, 0xFC, 0xCC, 0xFF), new PixColor(0x30, 0xFC, 0x98, 0xFF), new PixColor(0x30, 0xFC, 0x64, 0xFF), new PixColor(0x30, 0xFC, 0x30, 0xFF), new PixColor(0x30, 0xFC, 0x00, 0xFF), new PixColor(0x30, 0xCC, 0xFC, 0xFF), new PixColor(0x30, 0xCC, 0xCC, 0xFF), new PixColor(0x30, 0xCC, 0x98, 0xFF),
            new PixColor(0x30, 0xCC, 0x64, 0xFF), new PixColor(0x30, 0xCC, 0x30, 0xFF), new PixColor(0x30, 0xCC, 0x00, 0xFF), new PixColor(0x30, 0x98, 0xFC, 0xFF), new PixColor(0x30, 0x98, 0xCC, 0xFF), new PixColor(0x30, 0x98, 0x98, 0xFF), new PixColor(0x30, 0x98, 0x64, 0xFF), new PixColor(0x30, 0x98, 0x30, 0xFF), new PixColor(0x30, 0x98, 0x00, 0xFF),
            new PixColor(0x30, 0x64, 0xFC, 0xFF), new PixColor(0x30, 0x64, 0xCC, 0xFF), new PixColor(0x30, 0x64, 0x98, 0xFF), new PixColor(0x30, 0x64, 0x64, 0xFF), new PixColor(0x30, 0x64, 0x30, 0xFF), new PixColor(0x30, 0x64, 0x00, 0xFF), new PixColor(0x30, 0x30, 0xFC, 0xFF), new PixColor(0x30, 0x30, 0xCC, 0xFF), new PixColor(0x30, 0x30, 0x98, 0xFF),
            new PixColor(0x30, 0x30, 0x64, 0xFF), new PixColor(0x30, 0x30, 0x30, 0xFF), new PixColor(0x30, 0x30, 0x00, 0xFF), new PixColor(0x30, 0x00, 0xFC, 0xFF), new PixColor(0x30, 0x00, 0xCC, 0xFF), new PixColor(0x30, 0x00, 0x98, 0xFF), new PixColor(0x30, 0x00, 0x64, 0xFF), new PixColor(0x30, 0x00, 0x30, 0xFF), new PixColor(0x30, 0x00, 0x00, 0xFF),
            new PixColor(0x00, 0xFC, 0xFC, 0xFF), new PixColor(0x00, 0xFC, 0xCC, 0xFF), new PixColor(0x00, 0xFC, 0x98, 0xFF), new PixColor(0x00, 0xFC, 0x64, 0xFF), new PixColor(0x00, 0xFC, 0x30, 0xFF), new PixColor(0x00, 0xFC, 0x00, 0xFF), new PixColor(0x00, 0xCC, 0xFC, 0xFF), new PixColor(0x00, 0xCC, 0xCC, 0xFF), new PixColor(0x00, 0xCC, 0x98, 0xFF),
            new PixColor(0x00, 0xCC, 0x64, 0xFF), new PixColor(0x00, 0xCC, 0x30, 0xFF), new PixColor(0x00, 0xCC, 0x00, 0xFF), new PixColor(0x00, 0x98, 0xFC, 0xFF), new PixColor(0x00, 0x98, 0xCC, 0xFF), new PixColor(0x00, 0x98, 0x98, 0xFF), new PixColor(0x00, 0x98, 0x64, 0xFF), new PixColor(0x00, 0x98, 0x30, 0xFF), new PixColor(0x00, 0x98, 0x00, 0xFF),
            new PixColor(0x00, 0x64, 0xFC, 0xFF), new PixColor(0x00, 0x64, 0xCC, 0xFF), new PixColor(0x00, 0x64, 0x98, 0xFF), new PixColor(0x00, 0x64, 0x64, 0xFF), new PixColor(0x00, 0x64, 0x30, 0xFF), new PixColor(0x00, 0x64, 0x00, 0xFF), new PixColor(0x00, 0x30, 0xFC, 0xFF), new PixColor(0x00, 0x30, 0xCC, 0xFF), new PixColor(0x00, 0x30, 0x98, 0xFF),
            new PixColor(0x00, 0x30, 0x64, 0xFF), new PixColor(0x00, 0x30, 0x30, 0xFF), new PixColor(0x00, 0x30, 0x00, 0xFF), new PixColor(0x00, 0x00, 0xFC, 0xFF), new PixColor(0x00, 0x00, 0xCC, 0xFF), new PixColor(0x00, 0x00, 0x98, 0xFF), new PixColor(0x00, 0x00, 0x64, 0xFF), new PixColor(0x00, 0x00, 0x30, 0xFF), new PixColor(0xEC, 0x00, 0x00, 0xFF),
            new PixColor(0xDC, 0x00, 0x00, 0xFF), new PixColor(0xB8, 0x00, 0x00, 0xFF), new PixColor(0xA8, 0x00, 0x00, 0xFF), new PixColor(0x88, 0x00, 0x00, 0xFF), new PixColor(0x74, 0x00, 0x00, 0xFF), new PixColor(0x54, 0x00, 0x00, 0xFF), new PixColor(0x44, 0x00, 0x00, 0xFF), new PixColor(0x20, 0x00, 0x00, 0xFF), new PixColor(0x10, 0x00, 0x00, 0xFF),
            new PixColor(0x00, 0xEC, 0x00, 0xFF), new PixColor(0x00, 0xDC, 0x00, 0xFF), new PixColor(0x00, 0xB8, 0x00, 0xFF), new PixColor(0x00, 0xA8, 0x00, 0xFF), new PixColor(0x00, 0x88, 0x00, 0xFF), new PixColor(0x00, 0x74, 0x00, 0xFF), new PixColor(0x00, 0x54, 0x00, 0xFF), new PixColor(0x00, 0x44, 0x00, 0xFF), new PixColor(0x00, 0x20, 0x00, 0xFF),
            new PixColor(0x00, 0x10, 0x00, 0xFF), new PixColor(0x00, 0x00, 0xEC, 0xFF), new PixColor(0x00, 0x00, 0xDC, 0xFF), new PixColor(0x00, 0x00, 0xB8, 0xFF), new PixColor(0x00, 0x00, 0xA8, 0xFF), new PixColor(0x00, 0x00, 0x88, 0xFF), new PixColor(0x00, 0x00, 0x74, 0xFF), new PixColor(0x00, 0x00, 0x54, 0xFF), new PixColor(0x00, 0x00, 0x44, 0xFF),
            new PixColor(0x00, 0x00, 0x20, 0xFF), new PixColor(0x00, 0x00, 0x10, 0xFF), new PixColor(0xEC, 0xEC, 0xEC, 0xFF), new PixColor(0xDC, 0xDC, 0xDC, 0xFF), new PixColor(0xB8, 0xB8, 0xB8, 0xFF), new PixColor(0xA8, 0xA8, 0xA8, 0xFF), new PixColor(0x88, 0x88, 0x88, 0xFF), new PixColor(0x74, 0x74, 0x74, 0xFF), new PixColor(0x54, 0x54, 0x54, 0xFF),
            new PixColor(0x44, 0x44, 0x44, 0xFF), new PixColor(0x20, 0x20, 0x20, 0xFF), new PixColor(0x10, 0x10, 0x10, 0xFF), new PixColor(0x00, 0x00, 0x00, 0xFF),
        };

        /// <summary>
        /// Builds a new BlockScene from a chunked voxel stream. Returns an empty scene, before any
        /// model is set on it, when the first four characters are not the expected id. Returns null
        /// when any read, bounds check or allocation throws. With readSceneInfo false, the camera,
        /// light and render chunks fall through to the skipping branch, so only size, voxels and
        /// palette are used.
        /// </summary>
        public static BlockScene ReadVoxFile(Stream stream, bool readSceneInfo)
        {
            var scene = new BlockScene();
            // Set once a camera chunk has been applied. SetModel below gets its negation, so it
            // receives true only when the file supplied no camera.
            var inCamera = false;

            try
            {
                // The reader owns the stream, so disposing it closes the caller's stream on every
                // return path, including the early return and the catch.
                using (var reader = new BinaryReader(stream))
                {
                    // Both stay null until their chunks appear; a missing palette falls back to
                    // the default table after the loop.
                    PixColor[] rgbaPalette = null;
                    MagicaVoxelData[] data = null;

                    // The stream must start with a four-character id and an int. Only the id is
                    // checked, and the int is read just to step past it.
                    var main = new string(reader.ReadChars(4));
                    var mainVersion = reader.ReadInt32();
                    if (main != "VOX ")
                        return scene;

                    // Sizes stay 0 when no SIZE chunk appears, giving an empty model in which
                    // every voxel fails the bounds check below.
                    int sizeX = 0, sizeY = 0, sizeZ = 0;
                    // Entry count for the RGBA chunk. It stays 256 unless a PLSZ chunk comes
                    // before the RGBA chunk, so chunk order matters. Files from ExportMagicaFile
                    // have no PLSZ and are read with this default.
                    var paletteSize = 256;
                    // Chunks are read back to back until the end of the stream. Each begins with a
                    // four-character id, a content size and a child size. A header or content cut
                    // short by the end of the stream throws, and the method returns null.
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        var chunk = reader.ReadChars(4);
                        var chunkContentSize = reader.ReadInt32();
                        // The child size is not used for descent. A MAIN chunk has content size 0
                        // in the files written here, so it falls to the last branch, which skips
                        // zero bytes. Its children are then read by this same loop as if they were
                        // top-level.
                        var childChunkSize = reader.ReadInt32();

                        var chunkId = new string(chunk);
                        if (chunkId == "SIZE")
                        {
                            sizeX = reader.ReadInt32();
                            sizeY = reader.ReadInt32();
                            sizeZ = reader.ReadInt32();
                            // Each axis must lie between 0 and 256 inclusive. For example, a width
                            // of 300 throws here and the whole read returns null.
                            if (sizeX < 0 || sizeY < 0 || sizeZ < 0 || sizeX > 256 || sizeY > 256 || sizeZ > 256)
                                throw new InvalidDataException();
                            // Skips any SIZE content past the three ints. A content size below 12
                            // gives a negative count, which ReadBytes rejects, ending the read
                            // with null.
                            reader.ReadBytes(chunkContentSize - 12);
                        }
                        else if (chunkId == "XYZI")
                        {
                            // The voxel count is checked against the bytes left in the stream, at
                            // four per record, before the array is allocated. With 100 bytes
                            // remaining at most 25 records are accepted, so a corrupt count throws
                            // rather than allocating a huge array.
                            var size = reader.ReadInt32();
                            if (size < 0 || size > (reader.BaseStream.Length - reader.BaseStream.Position) / 4)
                                throw new InvalidDataException();
                            // A later XYZI chunk replaces the records of an earlier one, so only
                            // the last one reaches the model.
                            data = new MagicaVoxelData[size];
                            for (int i = 0; i < data.Length; i++)
                                data[i] = new MagicaVoxelData(reader);
                        }
                        else if (chunkId == "PLSZ")
                        {
                            // Only the entry count is read; it takes effect for an RGBA chunk that
                            // follows.
                            paletteSize = reader.ReadInt32();
                        }
                        else if (chunkId == "RGBA")
                        {
                            // Same four-bytes-per-entry bound as the voxel count; a negative PLSZ
                            // value also throws here.
                            if (paletteSize < 0 || paletteSize > (reader.BaseStream.Length - reader.BaseStream.Position) / 4)
                                throw new InvalidDataException();
                            // Exactly paletteSize entries are read, not the chunk's content size,
                            // so PLSZ and RGBA must agree for the next chunk header to line up.
                            rgbaPalette = new PixColor[paletteSize];
                            for (int i = 0; i < paletteSize; i++)
                            {
                                // All four bytes are read to keep the stream aligned, but every
                                // palette entry is made fully opaque whatever alpha was stored.
                                var r = reader.ReadByte();
                                var g = reader.ReadByte();
                                var b = reader.ReadByte();
                                var a = reader.ReadByte();
                                rgbaPalette[i] = new PixColor(r, g, b, 255);
                            }
                        }
                        else if (chunkId == "CAMR" && readSceneInfo)
                        {
                            // Six floats in the order SaveFile writes them: a position, two
                            // rotations and a distance.
                            var cursorX = reader.ReadSingle();
                            var cursorY = reader.ReadSingle();
                            var cursorZ = reader.ReadSingle();
                            var leftRightRotation = reader.ReadSingle();
                            var upDownRotation = reader.ReadSingle();
                            var zoom = reader.ReadSingle();

                            // The integer cursor is the position truncated toward zero, so 3.7
                            // becomes 3 and -2.5 becomes -2, while the camera target keeps the
                            // full floats. Both come from the same three floats, since SaveFile
                            // stores only the target.
                            scene.CursorX = (int)cursorX;
                            scene.CursorY = (int)cursorY;
                            scene.CursorZ = (int)cursorZ;

                            scene.CameraTargetPosition = new Vector3(cursorX, cursorY, cursorZ);
                            scene.CameraLeftRightRotation = leftRightRotation;
                            scene.CameraUpDownRotation = upDownRotation;
                            scene.CameraDistance = zoom;

                            inCamera = true;
                        }
                        else if (chunkId == "ILUM" && readSceneInfo)
                        {
                            // Parsed only when the content is exactly 24 bytes, five floats plus
                            // four color bytes, which is the size SaveFile writes. Any other size
                            // is skipped whole so the next header stays aligned.
                            if (chunkContentSize == 24)
                            {
                                // The two angles are read left to right into SetRotation's
                                // arguments, matching the left-right then up-down order SaveFile
                                // writes.
                                scene.Sun.SetRotation(reader.ReadSingle(), reader.ReadSingle());
                                scene.Sun.DirectStrength = reader.ReadSingle();
                                scene.Sun.AmbientStrength = reader.ReadSingle();
                                scene.Sun.AmbientBase = reader.ReadSingle();
                                // Unlike palette entries, the background color keeps its stored
                                // alpha.
                                scene.BackgroundColor = new PixColor(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                            }
                            else
                            {
                                reader.ReadBytes(chunkContentSize);
                            }
                        }
                        else if (chunkId == "RNDR" && readSceneInfo)
                        {
                            // Reads an int and two floats, twelve bytes, which is the layout
                            // SaveFile gives its RNDR chunk. The sun size travels in this chunk,
                            // not in ILUM.
                            scene.RenderSettings.RenderAA = reader.ReadInt32();
                            scene.Sun.Size = reader.ReadSingle();
                            scene.RenderSettings.RenderApertureSize = reader.ReadSingle();
                        }
                        else
                        {
                            // Skips unknown chunks by their content size. Camera, light and render
                            // chunks land here too when readSceneInfo is false.
                            reader.ReadBytes(chunkContentSize);
                        }
                    }

                    // A new array is filled from the default table, so replacing entries in the
                    // model's palette leaves the shared static table unchanged.
                    if (rgbaPalette == null)
                    {
                        rgbaPalette = new PixColor[256];
                        Array.Copy(MagicaPalette, rgbaPalette, 256);
                    }

                    // The model takes its axes in x, z, y file order, so the file's third size
                    // becomes the model's second dimension. A file sized 10, 20, 30 gives a model
                    // of 10, 30, 20.
                    scene.SetModel(new BlockModel(sizeX, sizeZ, sizeY), !inCamera);
                    scene.Model.Palette = rgbaPalette;
                    // If no XYZI chunk was read, data is null here. The exception this throws is
                    // caught below, and null is returned as for any file that fails to read.
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Records outside the declared size are dropped rather than indexing past
                        // the arrays. Coordinates are bytes, so only the upper bound needs
                        // checking. With sizeX 10, a record at X 12 is skipped.
                        if (data[i].X >= sizeX || data[i].Y >= sizeY || data[i].Z >= sizeZ)
                            continue;
                        // The file's Z indexes the model's second dimension and its Y the third,
                        // mirroring the size swap above.
                        scene.Model.Blocks[data[i].X][data[i].Z][data[i].Y] = data[i].Color;
                    }
                }
            }
            catch
            {
                // Every exception ends here, so callers see null for a malformed file, distinct
                // from the empty scene returned for a wrong id. The partly built scene is
                // discarded.
                return null;
            }

            return scene;
        }

        private static void SaveColors(PixColor[] colors)
        {
            var text = "";
            foreach (var color in colors)
            {
                text += "new PixColor(" + color.R + ", " + color.G + ", " + color.B + ", " + color.A + ");\n";
            }
        }

        private static int GetBestColorMatch(PixColor color, PixColor[] palette, int maxColor)
        {
            float bestDist = float.MaxValue;
            int bestIndex = 0;
            float colorHue;
            float colorSaturation;
            float colorValue;
            color.GetHSV(out colorHue, out colorSaturation, out colorValue);
            for (int i = 0; i < maxColor; i++)
            {
                float hue;
                float saturation;
                float value;
                palette[i].GetHSV(out hue, out saturation, out value);

                float dist = (Math.Abs(colorHue - hue)) * 0.8f +
                             (Math.Abs(colorSaturation - saturation)) * 0.1f +
                             (Math.Abs(colorValue - value)) * 0.2f;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Saves a bare model by placing it in a fresh scene and writing without camera, light or
        /// render chunks, so the file holds only size, voxels and palette.
        /// </summary>
        public static void SaveFile(BlockModel model, Stream stream)
        {
            var scene = new BlockScene();
            scene.SetModel(model, true);

            SaveFile(scene, false, stream);
        }

        /// <summary>
        /// Writes the header and a MAIN chunk with children SIZE, XYZI, PLSZ and RGBA, plus CAMR,
        /// ILUM and RNDR when saveSceneInfo is true. Each chunk header states its size before its
        /// content, so every size is computed before the first child is written. The writer owns
        /// the stream and closes it when done.
        /// </summary>
        public static void SaveFile(BlockScene scene, bool saveSceneInfo, Stream stream)
        {
            var model = scene.Model;

            using (var writer = new BinaryWriter(stream))
            {
                // With the writer's default encoding, each ASCII character of an id becomes one
                // byte, so ids take the four bytes the size arithmetic counts.
                writer.Write(new char[] { 'V', 'O', 'X', ' ' });
                // Version number that follows the id; ReadVoxFile reads it back without checking
                // it.
                writer.Write(150);

                writer.Write(new char[] { 'M', 'A', 'I', 'N' });
                // MAIN has no content of its own. Its child size, written once the voxel count is
                // known, covers all the chunks that follow.
                writer.Write(0);

                // Blocks greater than 0 are stored and 0 is treated as empty. The count must be
                // known before any voxel is written, for the XYZI and MAIN sizes, so the grid is
                // walked twice in the same x, y, z order.
                var cubes = 0;
                for (int x = 0; x < model.XSize; x++)
                    for (int y = 0; y < model.YSize; y++)
                        for (int z = 0; z < model.ZSize; z++)
                            if (model.Blocks[x][y][z] > 0)
                                cubes++;
                
                // Content sizes of each chunk: SIZE has three ints, XYZI a count plus 4 bytes per
                // voxel, PLSZ one int, and RGBA 4 bytes per palette entry.
                var sizeBit = 3 * 4;
                var xyziBit = 4 + cubes * 4;
                var plszBit = 4;
                var rgbaBit = 4 * model.Palette.Length;
                var camrBit = 24;
                var ilumBit = 24;
                var rndrBit = 12;
                // Adds up every child chunk: its 12-byte header (id, content size, child size)
                // plus its content. Camera, light and render chunks are counted only when
                // saveSceneInfo writes them.
                var mainSize = 12 + sizeBit + 4 + 4 + 4 + xyziBit + 4 + 4 + 4 + plszBit + 4 + 4 + 4 + rgbaBit +
                    (saveSceneInfo ? 4 + 4 + 4 + camrBit + 4 + 4 + 4 + ilumBit + 4 + 4 + 4 + rndrBit : 0);

                // For a model with 10 solid blocks and a 256-entry palette, the child size is 24 +
                // 56 + 16 + 1036 = 1132 bytes, or 1228 with the three scene chunks.
                writer.Write(mainSize);
                writer.Write(new char[] { 'S', 'I', 'Z', 'E' });
                writer.Write(sizeBit);
                writer.Write(0);

                // Sizes go out in x, z, y order, the reverse of the swap ReadVoxFile applies, so a
                // save and reload keeps each dimension on its own axis.
                writer.Write(model.XSize);
                writer.Write(model.ZSize);
                writer.Write(model.YSize);

                writer.Write(new char[] { 'X', 'Y', 'Z', 'I' });
                writer.Write(xyziBit);
                writer.Write(0);

                writer.Write(cubes);
                for (int x = 0; x < model.XSize; x++)
                    for (int y = 0; y < model.YSize; y++)
                        for (int z = 0; z < model.ZSize; z++)
                            if (model.Blocks[x][y][z] > 0)
                            {
                                // Each record is x, z and y as single bytes followed by the block
                                // value, the order MagicaVoxelData reads back as X, Y, Z, Color.
                                // The byte casts fit coordinates 0 to 255, which covers the
                                // 256-wide limit ReadVoxFile enforces.
                                writer.Write((byte)x);
                                writer.Write((byte)z);
                                writer.Write((byte)y);
                                writer.Write(model.Blocks[x][y][z]);
                            }

                writer.Write(new char[] { 'P', 'L', 'S', 'Z' });
                writer.Write(plszBit);
                writer.Write(0);

                // The palette length lets ReadVoxFile allocate exactly as many entries as the RGBA
                // chunk holds.
                writer.Write(model.Palette.Length);

                writer.Write(new char[] { 'R', 'G', 'B', 'A' });
                // The RGBA header states the model.Palette.Length entries the loop below writes.
                writer.Write(rgbaBit);
                writer.Write(0);

                // Entries are written with their own alpha, though ReadVoxFile replaces it with
                // opaque on load.
                for (int i = 0; i < model.Palette.Length; i++)
                {
                    writer.Write(model.Palette[i].R);
                    writer.Write(model.Palette[i].G);
                    writer.Write(model.Palette[i].B);
                    writer.Write(model.Palette[i].A);
                }

                // Scene chunks follow the palette in the order camera, light, render. Their
                // layouts of 24, 24 and 12 bytes match what ReadVoxFile expects, so its 24-byte
                // check on the light chunk passes.
                if (saveSceneInfo)
                {
                    writer.Write(new char[] { 'C', 'A', 'M', 'R' });
                    writer.Write(camrBit);
                    writer.Write(0);

                    // Only the target position is stored; on reload the same three floats also set
                    // the integer cursor.
                    writer.Write(scene.CameraTargetPosition.X);
                    writer.Write(scene.CameraTargetPosition.Y);
                    writer.Write(scene.CameraTargetPosition.Z);
                    writer.Write(scene.CameraLeftRightRotation);
                    writer.Write(scene.CameraUpDownRotation);
                    writer.Write(scene.CameraDistance);

                    writer.Write(new char[] { 'I', 'L', 'U', 'M' });
                    writer.Write(ilumBit);
                    writer.Write(0);

                    // Angles go out in the order ReadVoxFile passes them to SetRotation. The sun
                    // size is saved in the render chunk below, not here.
                    writer.Write(scene.Sun.LeftRightAngle);
                    writer.Write(scene.Sun.UpDownAngle);
                    writer.Write(scene.Sun.DirectStrength);
                    writer.Write(scene.Sun.AmbientStrength);
                    writer.Write(scene.Sun.AmbientBase);
                    writer.Write(scene.BackgroundColor.R);
                    writer.Write(scene.BackgroundColor.G);
                    writer.Write(scene.BackgroundColor.B);
                    writer.Write(scene.BackgroundColor.A);

                    writer.Write(new char[] { 'R', 'N', 'D', 'R' });
                    writer.Write(rndrBit);
                    writer.Write(0);

                    writer.Write(scene.RenderSettings.RenderAA);
                    // The sun size sits between the two render settings, the order ReadVoxFile
                    // reads them back.
                    writer.Write(scene.Sun.Size);
                    writer.Write(scene.RenderSettings.RenderApertureSize);
                }
            }
        }

        /// <summary>
        /// Writes the same chunk layout as SaveFile, but without PLSZ or scene chunks. Its RGBA
        /// chunk always holds exactly 256 entries, 1024 bytes, whatever the palette length. Files
        /// from here are read back with the default 256-entry count.
        /// </summary>
        public static void ExportMagicaFile(BlockModel model, Stream stream)
        {
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new char[] { 'V', 'O', 'X', ' ' });
                writer.Write(150);

                writer.Write(new char[] { 'M', 'A', 'I', 'N' });
                writer.Write(0);

                var cubes = 0;
                for (int x = 0; x < model.XSize; x++)
                    for (int y = 0; y < model.YSize; y++)
                        for (int z = 0; z < model.ZSize; z++)
                            if (model.Blocks[x][y][z] > 0)
                                cubes++;

                var sizeBit = 12;
                var xyziBit = 4 + cubes * 4;
                var rgbaBit = 1024;
                // Child size for SIZE, XYZI and the fixed RGBA chunk, each with its 12-byte
                // header. For 10 solid blocks this is 24 + 56 + 1036 = 1116.
                var mainSize = 12 + sizeBit + 4 + 4 + 4 + xyziBit + 4 + 4 + 4 + rgbaBit;

                writer.Write(mainSize);
                writer.Write(new char[] { 'S', 'I', 'Z', 'E' });
                writer.Write(sizeBit);
                writer.Write(0);

                writer.Write(model.XSize);
                writer.Write(model.ZSize);
                writer.Write(model.YSize);

                writer.Write(new char[] { 'X', 'Y', 'Z', 'I' });
                writer.Write(xyziBit);
                writer.Write(0);

                writer.Write(cubes);
                for (int x = 0; x < model.XSize; x++)
                    for (int y = 0; y < model.YSize; y++)
                        for (int z = 0; z < model.ZSize; z++)
                            if (model.Blocks[x][y][z] > 0)
                            {
                                writer.Write((byte)x);
                                writer.Write((byte)z);
                                writer.Write((byte)y);
                                writer.Write(model.Blocks[x][y][z]);
                            }

                writer.Write(new char[] { 'R', 'G', 'B', 'A' });
                writer.Write(rgbaBit);
                writer.Write(0);

                // Palettes shorter than 256 are padded with opaque black: a 16-entry palette fills
                // entries 16 to 255 with 0, 0, 0, 255. Entries past 255 are not written. The
                // padding values are cast to byte so each takes one byte.
                for (int i = 0; i < 256; i++)
                {
                    if (i < model.Palette.Length)
                    {
                        writer.Write(model.Palette[i].R);
                        writer.Write(model.Palette[i].G);
                        writer.Write(model.Palette[i].B);
                        writer.Write(model.Palette[i].A);
                    }
                    else
                    {
                        writer.Write((byte)0);
                        writer.Write((byte)0);
                        writer.Write((byte)0);
                        writer.Write((byte)255);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the built mesh as ASCII PLY, with one colored vertex per quad corner and one
        /// four-sided face per quad.
        /// </summary>
        public static void ExportPLYFile(BlockModel model, Stream stream)
        {
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("ply");
                writer.WriteLine("format ascii 1.0");
                // The vertex and face counts in the header must match the two loops below, which
                // emit four vertices and one face for each quad.
                writer.WriteLine("element vertex " + (model.MeshBuilder.NumQuads * 4).ToString());
                writer.WriteLine("property float x");
                writer.WriteLine("property float y");
                writer.WriteLine("property float z");
                writer.WriteLine("property uchar red");
                writer.WriteLine("property uchar green");
                writer.WriteLine("property uchar blue");
                writer.WriteLine("element face " + model.MeshBuilder.NumQuads.ToString());
                writer.WriteLine("property list uchar int vertex_index");
                writer.WriteLine("end_header");

                var vertex = 0;
                // Vertices are numbered globally across buffers, and each global number is split
                // into a buffer and a slot. For example, with 1000 vertices per buffer, vertex
                // 2503 is slot 503 of buffer 2.
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var bufferIndex = vertex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertex % model.MeshBuilder.MaxVerticesPerBuffer);
                        // Positions are written as x, z, y truncated to integers, the same axis
                        // swap as the binary format, and colors go through ToLinear.
                        writer.WriteLine("{0} {1} {2} {3} {4} {5}", (int)v.Position.X, (int)v.Position.Z, (int)v.Position.Y, ToLinear(v.Color.R), ToLinear(v.Color.G), ToLinear(v.Color.B));
                        vertex++;
                    }
                }
                // Each quad owns six index entries in its buffer, and the entries at offsets 0, 1,
                // 2 and 5 are taken as its four corners. Buffer indices are local, so the buffer's
                // first global vertex is added. With 1000 vertices per buffer, quad 260 starts at
                // global vertex 1040: buffer 1, local quad 10, first entry 60, so entries 60, 61,
                // 62 and 65 plus 1000 are written. This assumes a quad never straddles two
                // buffers.
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    var bufferIndex = quad * 4 / model.MeshBuilder.MaxVerticesPerBuffer;
                    var vertexOffset = bufferIndex * model.MeshBuilder.MaxVerticesPerBuffer;
                    writer.WriteLine("4 {0} {1} {2} {3}", model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 1) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 2) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 5) + vertexOffset);
                }
            }
        }

        /// <summary>
        /// Like ExportPLYFile, but each vertex gets a texture coordinate instead of a color. The
        /// texture is treated as a grid of sampleSize squares, one per quad, filled down each
        /// column first. All four vertices of a quad get the top-left corner of its square. A
        /// sampleSize of 0 throws at once, and a sampleSize above textureSize makes samples 0,
        /// which throws on the first quad.
        /// </summary>
        public static void ExportTexturedPLYFile(BlockModel model, int sampleSize, int textureSize, Stream stream)
        {
            var samples = textureSize / sampleSize;
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("ply");
                writer.WriteLine("format ascii 1.0");
                writer.WriteLine("element vertex " + (model.MeshBuilder.NumQuads * 4).ToString());
                writer.WriteLine("property float x");
                writer.WriteLine("property float y");
                writer.WriteLine("property float z");
                writer.WriteLine("property float u");
                writer.WriteLine("property float v");
                writer.WriteLine("element face " + model.MeshBuilder.NumQuads.ToString());
                writer.WriteLine("property list uchar int vertex_index");
                writer.WriteLine("end_header");

                var vertex = 0;
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var bufferIndex = vertex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertex % model.MeshBuilder.MaxVerticesPerBuffer);
                        // Worked example: textureSize 256 and sampleSize 16 give 16 squares per
                        // column, and quad 37 lands at x 32, y 80, written as 0.125 and 0.3125.
                        var textureX = quad / samples * sampleSize;
                        var textureY = quad % samples * sampleSize;
                        // Invariant culture keeps the decimal separator a period in the UV values
                        // whatever the machine's locale.
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", (int)v.Position.X, (int)v.Position.Z, (int)v.Position.Y, (float)textureX / textureSize, (float)textureY / textureSize));
                        vertex++;
                    }
                }
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    // Faces use the same six-entries-per-quad lookup and local-to-global offset as
                    // ExportPLYFile.
                    var bufferIndex = quad * 4 / model.MeshBuilder.MaxVerticesPerBuffer;
                    var vertexOffset = bufferIndex * model.MeshBuilder.MaxVerticesPerBuffer;
                    writer.WriteLine("4 {0} {1} {2} {3}", model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 1) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 2) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 5) + vertexOffset);
                }
            }
        }

        /// <summary>
        /// Writes the mesh as OBJ text: quad corner positions, then four texture coordinates per
        /// quad, then one four-sided face per quad. All faces use material0 from model.mtl. Only
        /// the OBJ text is written here; the material file and its image are referenced by name.
        /// </summary>
        public static void ExportTexturedOBJFile(BlockModel model, int sampleSize, int textureSize, Stream stream)
        {
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("mtllib model.mtl");
                var vertex = 0;
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var bufferIndex = vertex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertex % model.MeshBuilder.MaxVerticesPerBuffer);
                        // Positions keep x and y but mirror z against the model depth, so with
                        // ZSize 20 a corner at z 5 is written at 15.
                        writer.WriteLine("v {0} {1} {2}", ((int)v.Position.X).ToString(), ((int)v.Position.Y).ToString(), ((int)(model.ZSize - v.Position.Z)).ToString());
                        vertex++;
                    }
                }

                // Each quad gets a square of sampleSize pixels plus a one-pixel border on every
                // side, so squares are sampleSize + 2 apart. With textureSize 256 and sampleSize
                // 14, 16 squares fit per row, and quad 20 starts at pixel x 65, y 17. If
                // sampleSize + 2 exceeds textureSize, this is 0 and the loop divides by zero.
                var blocksPerTextureSide = textureSize / (sampleSize + 2);
                var textureOffset = sampleSize;
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    float textureX = 1 + ((quad % blocksPerTextureSide) * (sampleSize + 2));
                    float textureY = 1 + ((quad / blocksPerTextureSide) * (sampleSize + 2));

                    // The four corners are, in pixels, (x, y + size), (x, y), (x + size, y) and (x
                    // + size, y + size). v is flipped as textureSize minus y, and textureX is a
                    // float, so these are not integer divisions.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}", (textureX)/ textureSize, (textureSize - (textureY + textureOffset)) / textureSize));
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}", (textureX) / textureSize, (textureSize - (textureY)) / textureSize));
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}", (textureX + textureOffset) / textureSize, (textureSize - (textureY)) / textureSize));
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}", (textureX + textureOffset) / textureSize, (textureSize - (textureY + textureOffset)) / textureSize));
                }

                writer.WriteLine("usemtl material0");
                // Faces use one number for both position and texture coordinate, and add 1 because
                // OBJ indices start at 1, so global vertex 0 is written as 1/1.
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    // Same buffer and six-entry lookup as the PLY export, giving global zero-based
                    // vertex numbers.
                    var bufferIndex = quad * 4 / model.MeshBuilder.MaxVerticesPerBuffer;
                    var vertexOffset = bufferIndex * model.MeshBuilder.MaxVerticesPerBuffer;
                    var v1 = model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6) + vertexOffset;
                    var v2 = model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 1) + vertexOffset;
                    var v3 = model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 2) + vertexOffset;
                    var v4 = model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 5) + vertexOffset;
                    writer.WriteLine("f {0}/{0} {1}/{1} {2}/{2} {3}/{3}", v1 + 1, v2 + 1, v3 + 1, v4 + 1);
                }
            }
        }

        /// <summary>
        /// Converts an sRGB-encoded channel to linear light with the standard piecewise curve, then
        /// truncates back to a byte. For example, 128 becomes about 0.216 and is written as 55. A
        /// value of 10 falls in the linear segment and becomes 0, and 255 stays 255.
        /// </summary>
        private static byte ToLinear(byte color)
        {
            var fclr = color / 255.0;

            if (fclr <= 0.04045) { fclr /= 12.92; }
            else { fclr = Math.Pow((fclr + 0.055) / 1.055, 2.4); }

            return (byte)((fclr) * 255);
        }

        /// <summary>
        /// Writes the mesh as an ASCII FBX document holding one mesh model, its vertex positions,
        /// one polygon per quad and a color per polygon vertex. Unlike the PLY export, positions
        /// keep x, y, z order and colors do not pass through ToLinear.
        /// </summary>
        public static void ExportFBXFile(BlockModel model, Stream stream)
        {
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("; FBX 6.1.0 project file");
                writer.WriteLine();
                writer.WriteLine("Creator: \"VoxelMaker\"");
                writer.WriteLine();
                writer.WriteLine("Definitions:  {");
                writer.WriteLine("\tVersion: 100");
                writer.WriteLine("\tCount: 1");
                writer.WriteLine("\tObjectType: \"Model\" {");
                writer.WriteLine("\t\tCount: 1");
                writer.WriteLine("\t}");
                writer.WriteLine("}");
                writer.WriteLine("Objects:  {");
                writer.WriteLine("\tModel: \"Model::MyModel\", \"Mesh\" {");
                writer.WriteLine("\t\tVersion: 232");
                writer.Write("\t\tVertices: ");

                var vertex = 0;
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // A comma precedes every entry except the very first, giving one flat
                        // comma-separated list across all quads.
                        if (quad > 0 || i > 0) writer.Write(",");
                        var bufferIndex = vertex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertex % model.MeshBuilder.MaxVerticesPerBuffer);
                        writer.Write("{0},{1},{2}", ((int)v.Position.X).ToString(), ((int)v.Position.Y).ToString(), ((int)v.Position.Z).ToString());
                        vertex++;
                    }
                }

                writer.WriteLine();
                writer.Write("\t\tPolygonVertexIndex: ");
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    // Same buffer and six-entry index lookup as the PLY export.
                    var bufferIndex = quad * 4 / model.MeshBuilder.MaxVerticesPerBuffer;
                    var vertexOffset = bufferIndex * model.MeshBuilder.MaxVerticesPerBuffer;
                    if (quad > 0) writer.Write(",");
                    // The last index of each polygon is bitwise-complemented, which FBX reads as
                    // the end of a polygon, so index 7 is written as -8.
                    writer.Write("{0},{1},{2},{3}", model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 1) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 2) + vertexOffset,
                                                          (model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 5) + vertexOffset) ^ -1);
                }

                writer.WriteLine();
                writer.WriteLine("\t\tLayerElementColor: 0 {");
                writer.WriteLine("\t\t\tVersion: 101");
                writer.WriteLine("\t\t\tName: \"Col\"");
                writer.WriteLine("\t\t\tMappingInformationType: \"ByPolygonVertex\"");
                writer.WriteLine("\t\t\tReferenceInformationType: \"Direct\"");
                writer.Write("\t\t\tColors: ");

                // One color per polygon vertex, taken in plain vertex order quad * 4 + i and
                // written as the four components of ToVector4 in invariant culture.
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var vertexIndex = quad * 4 + i;
                        var bufferIndex = vertexIndex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertexIndex % model.MeshBuilder.MaxVerticesPerBuffer);
                        if (quad > 0 || i > 0) writer.Write(",");
                        var c = v.Color.ToVector4();
                        writer.Write(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", c.X, c.Y, c.Z, c.W));
                    }
                }

                writer.WriteLine();
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\t\tLayer: 0 {");
                writer.WriteLine("\t\t\t\tVersion: 100");
                writer.WriteLine("\t\t\t\tLayerElement:  {");
                writer.WriteLine("\t\t\t\t\tType: \"LayerElementColor\"");
                writer.WriteLine("\t\t\t\t\tTypedIndex: 0");
                writer.WriteLine("\t\t\t\t}");
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\t}");
                writer.WriteLine("");
                writer.WriteLine("Connections:  {");
                // Attaches the mesh model to the scene root; the name must match the Model line
                // written above.
                writer.WriteLine("\tConnect: \"OO\", \"Model::MyModel\", \"Model::Scene\"");
                writer.WriteLine("}");
            }
        }

        /// <summary>
        /// Same mesh output as ExportFBXFile, but with UVs in place of colors, plus a material, a
        /// texture and a video object that point at Model.png by relative name. UVs use the same
        /// grid as ExportTexturedPLYFile, so the same limits on sampleSize apply.
        /// </summary>
        public static void ExportTexturedFBXFile(BlockModel model, int sampleSize, int textureSize, Stream stream)
        {
            var samples = textureSize / sampleSize;
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("; FBX 6.1.0 project file");
                writer.WriteLine();
                writer.WriteLine("Creator: \"VoxelMaker\"");
                writer.WriteLine();
                writer.WriteLine("Definitions:  {");
                writer.WriteLine("\tVersion: 100");
                // The count covers the four object types declared below: model, material, texture
                // and video.
                writer.WriteLine("\tCount: 4");
                writer.WriteLine("\tObjectType: \"Model\" {");
                writer.WriteLine("\t\tCount: 1");
                writer.WriteLine("\t}");
                writer.WriteLine("\tObjectType: \"Material\" {");
                writer.WriteLine("\t\tCount: 1");
                writer.WriteLine("\t}");
                writer.WriteLine("\tObjectType: \"Texture\" {");
                writer.WriteLine("\t\tCount: 1");
                writer.WriteLine("\t}");
                writer.WriteLine("\tObjectType: \"Video\" {");
                writer.WriteLine("\t\tCount: 1");
                writer.WriteLine("\t}");
                writer.WriteLine("}");
                writer.WriteLine("Objects:  {");
                writer.WriteLine("\tModel: \"Model::Model\", \"Mesh\" {");
                writer.WriteLine("\t\tVersion: 232");
                writer.Write("\t\tVertices: ");

                var vertex = 0;
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (quad > 0 || i > 0) writer.Write(",");
                        var bufferIndex = vertex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertex % model.MeshBuilder.MaxVerticesPerBuffer);
                        writer.Write("{0},{1},{2}", ((int)v.Position.X).ToString(), ((int)v.Position.Y).ToString(), ((int)v.Position.Z).ToString());
                        vertex++;
                    }
                }

                writer.WriteLine();
                writer.Write("\t\tPolygonVertexIndex: ");
                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    var bufferIndex = quad * 4 / model.MeshBuilder.MaxVerticesPerBuffer;
                    var vertexOffset = bufferIndex * model.MeshBuilder.MaxVerticesPerBuffer;
                    if (quad > 0) writer.Write(",");
                    writer.Write("{0},{1},{2},{3}", model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 1) + vertexOffset,
                                                          model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 2) + vertexOffset,
                                                          (model.MeshBuilder.VertexBuffers[bufferIndex].GetIndex((quad * 4 % model.MeshBuilder.MaxVerticesPerBuffer) / 4 * 6 + 5) + vertexOffset) ^ -1);
                }

                writer.WriteLine();
                writer.WriteLine("\t\tLayerElementMaterial: 0 {");
                writer.WriteLine("\t\t\tVersion: 101");
                writer.WriteLine("\t\t\tName: \"Model\"");
                // Material and texture apply to every polygon alike, each by index 0.
                writer.WriteLine("\t\t\tMappingInformationType: \"AllSame\"");
                writer.WriteLine("\t\t\tReferenceInformationType: \"IndexToDirect\"");
                writer.WriteLine("\t\t\tMaterials: 0");
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\tLayerElementTexture: 0 {");
                writer.WriteLine("\t\t\tVersion: 101");
                writer.WriteLine("\t\t\tName: \"Model\"");
                writer.WriteLine("\t\t\tMappingInformationType: \"AllSame\"");
                writer.WriteLine("\t\t\tReferenceInformationType: \"IndexToDirect\"");
                writer.WriteLine("\t\t\tTextureId: 0");
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\tLayerElementUV: 0 {");
                writer.WriteLine("\t\t\tVersion: 101");
                writer.WriteLine("\t\t\tName: \"UVMap\"");
                writer.WriteLine("\t\t\tMappingInformationType: \"ByPolygonVertex\"");
                writer.WriteLine("\t\t\tReferenceInformationType: \"Direct\"");
                writer.Write("\t\t\tUV: ");

                for (int quad = 0; quad < model.MeshBuilder.NumQuads; quad++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var vertexIndex = quad * 4 + i;
                        var bufferIndex = vertexIndex / model.MeshBuilder.MaxVerticesPerBuffer;
                        var v = model.MeshBuilder.VertexBuffers[bufferIndex].GetVertex(vertexIndex % model.MeshBuilder.MaxVerticesPerBuffer);
                        if (quad > 0 || i > 0) writer.Write(",");
                        // Every polygon vertex of a quad gets the top-left corner of the quad's
                        // square. With textureSize 128 and sampleSize 32, samples is 4, so quad 6
                        // maps to 32, 64, written as 0.25, 0.5.
                        var textureX = quad / samples * sampleSize;
                        var textureY = quad % samples * sampleSize;
                        writer.Write(string.Format(CultureInfo.InvariantCulture, "{0},{1}", (float)textureX / textureSize, (float)textureY / textureSize));
                    }
                }

                writer.WriteLine();
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\t\tLayer: 0 {");
                writer.WriteLine("\t\t\t\tVersion: 100");
                writer.WriteLine("\t\t\t\tLayerElement:  {");
                writer.WriteLine("\t\t\t\t\tType: \"LayerElementUV\"");
                writer.WriteLine("\t\t\t\t\tTypedIndex: 0");
                writer.WriteLine("\t\t\t\t}");
                writer.WriteLine("\t\t\t\tLayerElement:  {");
                writer.WriteLine("\t\t\t\t\tType: \"LayerElementTexture\"");
                writer.WriteLine("\t\t\t\t\tTypedIndex: 0");
                writer.WriteLine("\t\t\t\t}");
                writer.WriteLine("\t\t\t\tLayerElement:  {");
                writer.WriteLine("\t\t\t\t\tType: \"LayerElementMaterial\"");
                writer.WriteLine("\t\t\t\t\tTypedIndex: 0");
                writer.WriteLine("\t\t\t\t}");
                writer.WriteLine("\t\t\t}");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\tMaterial: \"Material::Model\", \"\" {");
                writer.WriteLine("\t\tVersion: 102");
                writer.WriteLine("\t\tShadingModel: \"lambert\"");
                writer.WriteLine("\t\tMultiLayer: 0");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\tTexture: \"Texture::Model\", \"TextureVideoClip\" {");
                writer.WriteLine("\t\tType: \"TextureVideoClip\"");
                writer.WriteLine("\t\tVersion: 102");
                writer.WriteLine("\t\tTextureName: \"Texture::Model\"");
                writer.WriteLine("\t\tMedia: \"Video::Model\"");
                writer.WriteLine("\t\tFileName: \"Model.png\"");
                writer.WriteLine("\t\tRelativeFilename: \"Model.png\"");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\tVideo: \"Video::Model\", \"Clip\" {");
                writer.WriteLine("\t\tType: \"Clip\"");
                writer.WriteLine("\t\tVersion: 202");
                writer.WriteLine("\t\tFileName: \"Model.png\"");
                writer.WriteLine("\t\tRelativeFilename: \"Model.png\"");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\t}");
                writer.WriteLine("");
                // Links the mesh to the scene, the material and texture to the mesh, and the video
                // to the texture; each name must match its object line above.
                writer.WriteLine("Connections:  {");
                writer.WriteLine("\tConnect: \"OO\", \"Model::Model\", \"Model::Scene\"");
                writer.WriteLine("\tConnect: \"OO\", \"Material::Model\", \"Model::Model\"");
                writer.WriteLine("\tConnect: \"OO\", \"Texture::Model\", \"Model::Model\"");
                writer.WriteLine("\tConnect: \"OO\", \"Video::Model\", \"Texture::Model\"");
                writer.WriteLine("}");
            }
        }

        /// <summary>
        /// One four-byte voxel record as stored: three coordinate bytes in file axis order, then
        /// the block value. ReadVoxFile swaps Y and Z when placing it in the model.
        /// </summary>
        private struct MagicaVoxelData
        {
            public byte X;
            public byte Y;
            public byte Z;
            public byte Color;

            public MagicaVoxelData(BinaryReader reader)
            {
                X = reader.ReadByte();
                Y = reader.ReadByte();
                Z = reader.ReadByte();
                Color = reader.ReadByte();
            }
        }
    }
}
