/*
 * Holds one vertex's 3D position and color, as AddQuad takes four.
 */
using Microsoft.Xna.Framework;

using PixelEngine;

namespace BlockLib
{
    public struct VertexPositionColor
    {
        public Vector3 Position;
        public PixColor Color;
    }
}
