using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PixelEngine;
using PixelEngine.Api;
using System.Collections.Generic;
using UnityEngine;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace BlockLib
{
    /// <summary>
    /// A quad-based mesh class able to accomodate various different quad segmentation strategies.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class QuadMeshBase<T>
    {
        /// <summary>
        /// Get or set the list of underlying vertex buffers used to allow for segmentation. Protected setter.
        /// </summary>
        public List<IPixVertexBuffer<T>> VertexBuffers { get; protected set; }

        /// <summary>
        /// Get or set the position of the resulting mesh.
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        /// Get or set the rotation of the final mesh.
        /// </summary>
        public Vector3 Rotation { get; set; }

        /// <summary>
        /// Get or set the scale of the final mesh.
        /// </summary>
        public float Scale { get; set; }

        /// <summary>
        /// Get or set the number of quads.
        /// </summary>
        public int NumQuads { get; set; }

        /// <summary>
        /// Get or set the maximum vertices per buffer. Can be used to control segmentation.
        /// </summary>
        public int MaxVerticesPerBuffer = 43688;

        /// <summary>
        /// Create a new mesh.
        /// </summary>
        public QuadMeshBase()
        {
            Scale = 1;

            VertexBuffers = new List<IPixVertexBuffer<T>>();
        }

        /// <summary>
        /// Allocate a new buffer.
        /// </summary>
        /// <param name="image">The image that should be bound when rendering this buffer.</param>
        protected virtual IPixVertexBuffer<T> CreateVertexBuffer(PixImage image, bool hasTransparency)
        {
            // The base class has no buffer type, so subclasses must override this; the base
            // version returns null.
            return null;
        }

        /// <summary>
        /// Set the color modifier of this mesh, applied only to non-textured meshes.
        /// </summary>
        /// <param name="color">The color.</param>
        public void SetColor(PixColor color)
        {
            foreach (var vbo in VertexBuffers)
            {
                vbo.SetColor(color);
            }
        }

        /// <summary>
        /// Free the memory used by this mesh.
        /// </summary>
        public virtual void FreeMesh()
        {
            if (VertexBuffers != null)
            {
                foreach (var vbo in VertexBuffers)
                {
                    vbo.Free();
                }
                // After this call VertexBuffers is null, so SetColor, Recalculate and DrawMesh
                // would throw. The mesh must not be used again.
                VertexBuffers = null;
            }
        }

        /// <summary>
        /// Computes normals and bounding boxes for all vertex buffers.
        /// </summary>
        public void Recalculate()
        {
            foreach (var vbo in VertexBuffers)
            {
                vbo.Recalculate();
            }
        }

        /// <summary>
        /// Binds and draws the result. Operates on all vertex buffers.
        /// </summary>
        public virtual void DrawMesh()
        {
            // Nothing is drawn while NumQuads is zero, even if buffers exist.
            if (NumQuads > 0)
            {
                foreach (var vbo in VertexBuffers)
                {
                    vbo.Draw(Position, Rotation, Scale);
                }
            }
        }
    }
}
