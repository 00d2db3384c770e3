using System;
using UnityEngine;
using Microsoft.Xna.Framework;
using PixelEngine;
using PixelEngine.Api;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace BlockLib
{
    /// <summary>
    /// A mesh "subrenderer" capable of rendering various different quad segments with color information.
    /// </summary>
    public class VertexColoredVertexBuffer : IPixVertexBuffer<VertexPositionColor>
    {
        private bool hasTransparency;
        private int[] indices;
        private UnityEngine.Mesh mesh;
        private UnityEngine.Material material;
        private UnityEngine.Vector3[] meshVertices;
        private UnityEngine.Color[] meshColors;

        /// <summary>
        /// Are the vertices dirty? Used to control buffer writes.
        /// </summary>
        public bool VerticesDirty { get; set; }

        /// <summary>
        /// Are the indices dirty? Used to control buffer writes.
        /// </summary>
        public bool IndicesDirty { get; set; }

        /// <summary>
        /// The index we need to add to every vertex so that our mesh will work.
        /// </summary>
        public int QuadOffset { get; set; }

        /// <summary>
        /// Get the number of vertices in this buffer.
        /// </summary>
        public int NumVertices
        {
            get
            {
                return meshVertices.Length;
            }
        }

        /// <summary>
        /// Get the number of indices in this buffer.
        /// </summary>
        public int NumIndices
        {
            get
            {
                return indices.Length;
            }
        }

        /// <summary>
        /// Construct a new mesh.
        /// </summary>
        public VertexColoredVertexBuffer()
        {
            QuadOffset = 0;

            this.mesh = new UnityEngine.Mesh();

            // The starting size of 4 vertices and 6 indices fits exactly one quad made of two
            // triangles.
            SetSize(4, 6);
        }

        /// <summary>
        /// Set the size of the vertex buffer, keeping existing data where it fits. Suggest allocations be sized by 6 to improve efficiency.
        /// </summary>
        /// <param name="numVertices">Number of vertices.</param>
        /// <param name="numIndices">Number of indices.</param>
        public void SetSize(int numVertices, int numIndices)
        {
            // Indices being null means this is the first allocation. Later calls resize and keep
            // existing data where it fits.
            if (indices == null)
            {
                this.meshVertices = new UnityEngine.Vector3[numVertices];
                this.meshColors = new UnityEngine.Color[numVertices];
                this.indices = new int[numIndices];
            }
            else
            {
                Array.Resize(ref meshVertices, numVertices);
                Array.Resize(ref meshColors, numVertices);
                Array.Resize(ref indices, numIndices);
            }
        }

        /// <summary>
        /// Set the image that will be bound when rendering this buffer.
        /// </summary>
        /// <param name="image">The image. Use null to use a plain colored material.</param>
        public void SetImage(PixImage image, bool hasTransparency)
        {
            this.hasTransparency = hasTransparency;
            if (image != null)
            {
                // Resources.Load returns the shared material asset, so each buffer takes its own
                // copy, and mainTexture and SetColor change only this buffer.
                material = new UnityEngine.Material(Resources.Load("TextureMaterialTextured") as UnityEngine.Material);
                material.mainTexture = image.Texture;
            }
            else
            {
                material = new UnityEngine.Material(Resources.Load(hasTransparency
                    ? "TextureMaterialTransparent"
                    : "TextureMaterialSolid") as UnityEngine.Material);
            }
        }

        /// <summary>
        /// Set the texture color of the image. For colored images, this sets the color of all of the faces.
        /// </summary>
        /// <param name="color">The new color.</param>
        public void SetColor(PixColor color)
        {
            // Needs SetImage to have been called first; before that, material is null.
            material.SetColor("_Color", color.ToNativeColor());
        }

        /// <summary>
        /// Free the memory used by this buffer.
        /// </summary>
        public void Free()
        {
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Get the vertex at a specified offset.
        /// </summary>
        /// <param name="vertexOffset">The offset of the vertex in the buffer.</param>
        public VertexPositionColor GetVertex(int vertexOffset)
        {
            return new VertexPositionColor
            {
                Position = new Microsoft.Xna.Framework.Vector3(meshVertices[vertexOffset].x, meshVertices[vertexOffset].y, meshVertices[vertexOffset].z),
                Color = PixColor.FromNativeColor(meshColors[vertexOffset])
            };
        }

        /// <summary>
        /// Set the vertex at a specified offset.
        /// </summary>
        /// <param name="vertexOffset">The offset of the vertex in the buffer.</param>
        public void SetVertex(int vertexOffset, VertexPositionColor vertex)
        {
            meshVertices[vertexOffset] = vertex.Position.ToUnityVector3();
            meshColors[vertexOffset] = vertex.Color.ToNativeColor();
        }

        /// <summary>
        /// Get the index at a specified offset.
        /// </summary>
        /// <param name="indexOffset">The offset of the index in terms of the buffer.</param>
        public ushort GetIndex(int indexOffset)
        {
            // Indices are stored as int for Unity's mesh API but exposed as ushort. Values above
            // 65535 are truncated on read.
            return (ushort)indices[indexOffset];
        }

        /// <summary>
        /// Set the index at a specified offset.
        /// </summary>
        /// <param name="indexOffset">The offset of the index in terms of the buffer.</param>
        public void SetIndex(int indexOffset, ushort index)
        {
            indices[indexOffset] = index;
        }

        /// <summary>
        /// Write dirty vertex and index data into the mesh.
        /// </summary>
        public void UpdateMesh()
        {
            // The mesh is only rebuilt when something changed. Clear comes first so assigning
            // triangles cannot refer to vertices from a larger previous array.
            if (VerticesDirty || IndicesDirty)
            {
                mesh.Clear();
                mesh.vertices = meshVertices;
                mesh.colors = meshColors;
                mesh.triangles = indices;
            }

            VerticesDirty = false;
            IndicesDirty = false;
        }

        public void Recalculate()
        {
            this.UpdateMesh();

            // Normals are recomputed from the triangles, which replaces any normals that were
            // supplied.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Draw the mesh
        /// </summary>
        /// <param name="position">The world position of the mesh.</param>
        /// <param name="rotation">The rotation of the mesh in radians.</param>
        /// <param name="scale">The uniform scale of the mesh.</param>
        public void Draw(Vector3 position, Vector3 rotation, float scale)
        {
            UpdateMesh();

            // Rotation arrives in radians and is wrapped to a positive angle before being
            // converted to the degrees Quaternion.Euler expects.
            Matrix4x4 matWorld = Matrix4x4.TRS(
                UnityExtentions.ToUnityVector3(position),
                Quaternion.Euler(
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.X)),
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.Y)),
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.Z))),
                new UnityEngine.Vector3(scale, scale, scale));

            //render mesh
            Graphics.DrawMesh(mesh, matWorld, material, 8);
        }
    }

    /// <summary>
    /// A mesh "subrenderer" capable of rendering various different quad segments.
    /// </summary>
    public class TexturedVertexBuffer : IPixVertexBuffer<VertexPositionNormalTexture>
    {
        private bool hasTransparency;
        private PixImage image;
        private int[] indices;
        private UnityEngine.Mesh mesh;
        private UnityEngine.Material material;
        private UnityEngine.Vector3[] meshVertices;
        private UnityEngine.Vector3[] meshNormals;
        private UnityEngine.Vector2[] meshUVs;

        /// <summary>
        /// Are the vertices dirty? Used to control buffer writes.
        /// </summary>
        public bool VerticesDirty { get; set; }
        
        /// <summary>
        /// Are the indices dirty? Used to control buffer writes.
        /// </summary>
        public bool IndicesDirty { get; set; }
        
        /// <summary>
        /// The index we need to add to every vertex so that our mesh will work.
        /// </summary>
        public int QuadOffset { get; set; }

        /// <summary>
        /// Get the number of vertices in this buffer.
        /// </summary>
        public int NumVertices
        {
            get
            {
                return meshVertices.Length;
            }
        }

        /// <summary>
        /// Get the number of indices in this buffer.
        /// </summary>
        public int NumIndices
        {
            get
            {
                return indices.Length;
            }
        }

        /// <summary>
        /// Construct a new mesh.
        /// </summary>
        public TexturedVertexBuffer()
        {
            QuadOffset = 0;

            this.mesh = new UnityEngine.Mesh();

            SetSize(4, 6);
        }

        /// <summary>
        /// Set the size of the vertex buffer, keeping existing data where it fits. Suggest allocations be sized by 6 to improve efficiency.
        /// </summary>
        /// <param name="numVertices">Number of vertices.</param>
        /// <param name="numIndices">Number of indices.</param>
        public void SetSize(int numVertices, int numIndices)
        {
            // Same first-allocation test as the coloured buffer. All four arrays are created or
            // resized together, so they stay the same length.
            if (this.indices == null)
            {
                this.meshVertices = new UnityEngine.Vector3[numVertices];
                this.meshNormals = new UnityEngine.Vector3[numVertices];
                this.meshUVs = new UnityEngine.Vector2[numVertices];
                this.indices = new int[numIndices];
            }
            else
            {
                Array.Resize(ref meshVertices, numVertices);
                Array.Resize(ref meshNormals, numVertices);
                Array.Resize(ref meshUVs, numVertices);
                Array.Resize(ref indices, numIndices);
            }
        }

        /// <summary>
        /// Set the image that will be bound when rendering this buffer.
        /// </summary>
        /// <param name="image">The image. Use null to use a plain colored material.</param>
        public void SetImage(PixImage image, bool hasTransparency)
        {
            this.image = image;
            this.hasTransparency = hasTransparency;
            if (image != null)
            {
                material = new UnityEngine.Material(Resources.Load("TextureMaterialTextured") as UnityEngine.Material);
                material.mainTexture = image.Texture;
            }
            else
            {
                material = new UnityEngine.Material(Resources.Load(hasTransparency
                    ? "TextureMaterialTransparent"
                    : "TextureMaterialSolid") as UnityEngine.Material);
            }
        }

        /// <summary>
        /// Set the texture color of the image. For colored images, this sets the color of all of the faces.
        /// </summary>
        /// <param name="color">The new color.</param>
        public void SetColor(PixColor color)
        {
            material.SetColor("_Color", color.ToNativeColor());
        }

        /// <summary>
        /// Free the memory used by this buffer.
        /// </summary>
        public void Free()
        {
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Get the vertex at a specified offset.
        /// </summary>
        /// <param name="vertexOffset">The offset of the vertex in the buffer.</param>
        public VertexPositionNormalTexture GetVertex(int vertexOffset)
        {
            return new VertexPositionNormalTexture
            {
                Position = new Microsoft.Xna.Framework.Vector3(meshVertices[vertexOffset].x, meshVertices[vertexOffset].y, meshVertices[vertexOffset].z),
                Normal = new Microsoft.Xna.Framework.Vector3(meshNormals[vertexOffset].x, meshNormals[vertexOffset].y, meshNormals[vertexOffset].z),
                TextureCoordinate = new Microsoft.Xna.Framework.Vector2(meshUVs[vertexOffset].x, meshUVs[vertexOffset].y)
            };
        }

        /// <summary>
        /// Set the vertex at a specified offset.
        /// </summary>
        /// <param name="vertexOffset">The offset of the vertex in the buffer.</param>
        public void SetVertex(int vertexOffset, VertexPositionNormalTexture vertex)
        {
            meshVertices[vertexOffset] = vertex.Position.ToUnityVector3();
            meshNormals[vertexOffset] = vertex.Normal.ToUnityVector3();
            meshUVs[vertexOffset] = new UnityEngine.Vector2(vertex.TextureCoordinate.X, vertex.TextureCoordinate.Y);
        }

        /// <summary>
        /// Get the index at a specified offset.
        /// </summary>
        /// <param name="indexOffset">The offset of the index in terms of the buffer.</param>
        public ushort GetIndex(int indexOffset)
        {
            return (ushort)indices[indexOffset];
        }

        /// <summary>
        /// Set the index at a specified offset.
        /// </summary>
        /// <param name="indexOffset">The offset of the index in terms of the buffer.</param>
        public void SetIndex(int indexOffset, ushort index)
        {
            indices[indexOffset] = index;
        }

        /// <summary>
        /// Write dirty vertex and index data into the mesh.
        /// </summary>
        public void UpdateMesh()
        {
            if (VerticesDirty || IndicesDirty)
            {
                mesh.Clear();
                mesh.vertices = meshVertices;
                // Normals set here are replaced by Recalculate whenever it is called.
                mesh.normals = meshNormals;
                mesh.uv = meshUVs;
                mesh.triangles = indices;
            }

            VerticesDirty = false;
            IndicesDirty = false;
        }

        public void Recalculate()
        {
            this.UpdateMesh();

            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Draw the mesh
        /// </summary>
        /// <param name="position">The world position of the mesh.</param>
        /// <param name="rotation">The rotation of the mesh in radians.</param>
        /// <param name="scale">The uniform scale of the mesh.</param>
        public void Draw(Vector3 position, Vector3 rotation, float scale)
        {
            UpdateMesh();

            Matrix4x4 matWorld = Matrix4x4.TRS(
                UnityExtentions.ToUnityVector3(position),
                Quaternion.Euler(
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.X)),
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.Y)),
                    PixUtil.ToDegrees(PixUtil.ToPositiveAngle(rotation.Z))),
                new UnityEngine.Vector3(scale, scale, scale));

            //render mesh
            Graphics.DrawMesh(mesh, matWorld, material, 8);
        }
    }
}
