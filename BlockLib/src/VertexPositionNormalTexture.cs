using Microsoft.Xna.Framework;

namespace BlockLib
{
    /// <summary>
    /// A vertex with a position, a normal and a texture coordinate, as used by textured quad models.
    /// </summary>
    public struct VertexPositionNormalTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
    }
}
