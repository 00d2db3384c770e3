using PixelEngine;

namespace BlockLib
{
    /// <summary>
    /// Interface to build vertex colored quad meshes
    /// </summary>
    public interface IVertexColorQuadMeshBuilder
    {
        /// <summary>
        /// Call this, to start rendering the mesh
        /// </summary>
        void BeginRenderMesh();

        /// <summary>
        /// Add one colored quad with a bottom left, top left, top right and bottom right vertex
        /// </summary>
        /// <param name="bottomLeft"></param>
        /// <param name="topLeft"></param>
        /// <param name="topRight"></param>
        /// <param name="bottomRight"></param>
        void AddQuad(VertexPositionColor bottomLeft, VertexPositionColor topLeft, VertexPositionColor topRight, VertexPositionColor bottomRight);

        /// <summary>
        /// Call this, to finish the mesh
        /// </summary>
        void EndRenderMesh();
    }
}
