using PixelEngine;
using Microsoft.Xna.Framework;

namespace BlockLib
{
    /// <summary>
    /// Generic buffer class, which can hold any kind of vertices and draw them using a PixelEngine vertex shader
    /// </summary>
    /// <typeparam name="T">Vertex type</typeparam>
    public interface IPixVertexBuffer<T>
    {
        /// <summary>
        /// Offset in the vertex array at which quads are put
        /// </summary>
        int QuadOffset { get; set; }

        /// <summary>
        /// Set to true when you've set new vertices again
        /// </summary>
        bool VerticesDirty { get; set; }

        /// <summary>
        /// Set to true when you've set new indices again
        /// </summary>
        bool IndicesDirty { get; set; }

        /// <summary>
        /// Query how many vertices there are in the mesh?
        /// </summary>
        int NumVertices { get; }

        /// <summary>
        /// Query how many indices there are in the mesh?
        /// </summary>
        int NumIndices { get; }

        /// <summary>
        /// Set a texture image to use
        /// </summary>
        /// <param name="image"></param>
        /// <param name="hasTransparency"></param>
        void SetImage(PixImage image, bool hasTransparency);

        /// <summary>
        /// Free resources of this vertex buffer
        /// </summary>
        void Free();

        /// <summary>
        /// Set main color of the vertex buffer
        /// </summary>
        /// <param name="color"></param>
        void SetColor(PixColor color);

        /// <summary>
        /// Resize the vertex buffer (and Vertex Arrays)
        /// </summary>
        /// <param name="numVertices"></param>
        /// <param name="numIndices"></param>
        void SetSize(int numVertices, int numIndices);

        /// <summary>
        /// Get a vertex of type T by offset
        /// </summary>
        /// <param name="vertexOffset"></param>
        /// <returns></returns>
        T GetVertex(int vertexOffset);

        /// <summary>
        /// Set a vertex of type T by offset
        /// </summary>
        /// <param name="vertexOffset"></param>
        /// <param name="vertex"></param>
        void SetVertex(int vertexOffset, T vertex);

        /// <summary>
        /// Get an index of type ushort by offset
        /// </summary>
        /// <param name="indexOffset"></param>
        /// <returns></returns>
        ushort GetIndex(int indexOffset);

        /// <summary>
        /// Set an index field of type ushort by offset
        /// </summary>
        /// <param name="indexOffset"></param>
        /// <param name="index"></param>
        void SetIndex(int indexOffset, ushort index);

        /// <summary>
        /// Call this to apply the vertex array contents, the image and the color you set
        /// </summary>
        void Recalculate();

        /// <summary>
        /// Immediately draws the mesh primitives
        /// </summary>
        void Draw(Vector3 position, Vector3 rotation, float scale);
    }
}
